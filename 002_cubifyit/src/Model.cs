using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using BuildConfigData;
using Cubify;

/// <summary>
/// One STL model of a build: its facets, its extents, the transforms waiting in CurrentMatrix,
/// and the settings and file names its build uses. Scale, rotate and translate add to
/// CurrentMatrix; ApplyModelMatrix bakes it into the vertices and ResetMatrixList starts again
/// from the identity. The extents always show the model as CurrentMatrix places it, except
/// between ApplyModelMatrix and ResetMatrixList.
/// </summary>
public class Model
{
    public float IN_MM = 25.4F;

    public byte[] m_header = new byte[80];
    public int m_NumberOfTriangles = 0;
    public Triangle[] m_Triangles = new Triangle[0];
    public ModelMatrix CurrentMatrix = new ModelMatrix();
    public float[] MinExtents = new float[3];
    public float[] MaxExtents = new float[3];

    public float[] ModelColor;
    public float LayerThickness;
    public MODEL_TYPE ModelType;
    public int ModelID;
    public ArrayList DRMKeys = new ArrayList();

    public string ModelName = "";
    public string ModelWorkName = "";
    public string ModelNameOnly = "";
    public Units ModelUnits = Units.MM;
    public float unitScale = 1.0F;
    public bool CreationFile = false;
    public bool ModifiedState = false;
    public bool ModifiedExtentState = false;

    public bool OverrideConfigurationParams = false;
    public int MultipleBorders;
    public float LineWidthCompensation;
    public float MultipleBorderOffset;
    public bool NewComp;
    public bool CreateRaft;
    public bool CreateSupports;
    public float SupportAngle;
    public bool RandomizeBoundaries;
    public bool NewRetraction;
    public float HatchRetraction;
    public float FillRetraction;
    public float FillSpacing;
    public float FillDownSpacing;
    public float FillDownAngle;
    public float FillMinimum;
    public int NumberOfSkins;

    public float Scale = 1.0F;
    public float RotateX;
    public float RotateY;
    public float RotateZ;
    public float TranslateX;
    public float TranslateY;

    public string crgFileName = "";
    public string sliFileName = "";
    public string sliMessageFileName = "";

    public Model(float[] modelColor, float layerThickness, MODEL_TYPE modelType, int modelID)
    {
        ModelColor = modelColor;
        LayerThickness = layerThickness;
        ModelType = modelType;
        ModelID = modelID;
    }

    // The support region files of the native support generator sit beside the work file.
    public string CTLFileName
    {
        get { return Path.ChangeExtension(ModelWorkName, ".ctl"); }
    }

    public string ODFFileName
    {
        get { return Path.ChangeExtension(ModelWorkName, ".odf"); }
    }

    public void AddDRM(string key)
    {
        DRMKeys.Add(key);
    }

    /// <summary>
    /// Reads a binary or an ASCII STL file. A file whose length is exactly 84 bytes plus 50 per
    /// facet counted in its header is binary; otherwise it must be ASCII text starting with
    /// "solid". Returns "OK" or the reason it could not be read.
    /// </summary>
    public string ReadSTL(string fileName)
    {
        try
        {
            byte[] data = File.ReadAllBytes(fileName);
            if (data.Length >= 84 && 84 + 50L * BitConverter.ToUInt32(data, 80) == data.Length)
            {
                MemoryStream stream = new MemoryStream(data);
                return ReadBinarySTL(ref stream);
            }
            string[] words = Encoding.ASCII.GetString(data).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0] != "solid")
            {
                return "Not an STL file: " + fileName;
            }
            ArrayList triangles = new ArrayList();
            Triangle triangle = new Triangle();
            int vertex = 0;
            for (int i = 0; i < words.Length; i++)
            {
                if (words[i] != "vertex")
                {
                    continue;
                }
                if (i + 3 >= words.Length)
                {
                    return "Incomplete vertex in " + fileName;
                }
                triangle.Vertices[vertex].x = float.Parse(words[i + 1], CultureInfo.InvariantCulture);
                triangle.Vertices[vertex].y = float.Parse(words[i + 2], CultureInfo.InvariantCulture);
                triangle.Vertices[vertex].z = float.Parse(words[i + 3], CultureInfo.InvariantCulture);
                if (++vertex == 3)
                {
                    triangle.normal = triangle.find_normal();
                    triangles.Add(triangle);
                    triangle = new Triangle();
                    vertex = 0;
                }
            }
            if (vertex != 0)
            {
                return "Incomplete facet in " + fileName;
            }
            m_header = new byte[80];
            m_Triangles = (Triangle[])triangles.ToArray(typeof(Triangle));
            m_NumberOfTriangles = m_Triangles.Length;
            UpdateExtents();
            return "OK";
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    /// <summary>
    /// Reads one binary STL from the stream's position and leaves the stream just after it, so
    /// that several models can be read one after another from one stream.
    /// </summary>
    public string ReadBinarySTL(ref MemoryStream stream)
    {
        BinaryReader reader = new BinaryReader(stream);
        if (stream.Length - stream.Position < 84)
        {
            return "Binary STL header is missing.";
        }
        byte[] header = reader.ReadBytes(80);
        uint count = reader.ReadUInt32();
        if (stream.Length - stream.Position < 50L * count)
        {
            return "Binary STL data is shorter than its " + count + " facets.";
        }
        Triangle[] triangles = new Triangle[count];
        for (int i = 0; i < count; i++)
        {
            Triangle triangle = new Triangle();
            triangle.normal.x = reader.ReadSingle();
            triangle.normal.y = reader.ReadSingle();
            triangle.normal.z = reader.ReadSingle();
            for (int j = 0; j < 3; j++)
            {
                triangle.Vertices[j].x = reader.ReadSingle();
                triangle.Vertices[j].y = reader.ReadSingle();
                triangle.Vertices[j].z = reader.ReadSingle();
            }
            triangle.attribute = reader.ReadUInt16();
            triangles[i] = triangle;
        }
        m_header = header;
        m_Triangles = triangles;
        m_NumberOfTriangles = triangles.Length;
        UpdateExtents();
        return "OK";
    }

    public void XYZScaleParts(float scaleX, float scaleY, float scaleZ)
    {
        float[,] scale = new ModelMatrix().fMatrixData;
        scale[0, 0] = scaleX;
        scale[1, 1] = scaleY;
        scale[2, 2] = scaleZ;
        AddTransform(scale);
    }

    /// <summary>
    /// Rotates by the angles in degrees about X, then Y, then Z, and scales by the factors,
    /// both about the centre of the extents.
    /// </summary>
    public void RotateAboutExtentsCenter(float rotateX, float rotateY, float rotateZ, double scaleX, double scaleY, double scaleZ)
    {
        float[] center = new float[3];
        for (int i = 0; i < 3; i++)
        {
            center[i] = (MinExtents[i] + MaxExtents[i]) / 2.0F;
        }
        RelativeTranslate(-center[0], -center[1], -center[2]);
        double x = rotateX * Math.PI / 180.0, y = rotateY * Math.PI / 180.0, z = rotateZ * Math.PI / 180.0;
        float[,] rotation = new ModelMatrix().fMatrixData;
        rotation[1, 1] = (float)Math.Cos(x); rotation[1, 2] = -(float)Math.Sin(x);
        rotation[2, 1] = (float)Math.Sin(x); rotation[2, 2] = (float)Math.Cos(x);
        AddTransform(rotation);
        rotation = new ModelMatrix().fMatrixData;
        rotation[0, 0] = (float)Math.Cos(y); rotation[0, 2] = (float)Math.Sin(y);
        rotation[2, 0] = -(float)Math.Sin(y); rotation[2, 2] = (float)Math.Cos(y);
        AddTransform(rotation);
        rotation = new ModelMatrix().fMatrixData;
        rotation[0, 0] = (float)Math.Cos(z); rotation[0, 1] = -(float)Math.Sin(z);
        rotation[1, 0] = (float)Math.Sin(z); rotation[1, 1] = (float)Math.Cos(z);
        AddTransform(rotation);
        XYZScaleParts((float)scaleX, (float)scaleY, (float)scaleZ);
        RelativeTranslate(center[0], center[1], center[2]);
    }

    public void RelativeTranslate(float x, float y, float z = 0.0F)
    {
        float[,] translation = new ModelMatrix().fMatrixData;
        translation[0, 3] = x;
        translation[1, 3] = y;
        translation[2, 3] = z;
        AddTransform(translation);
    }

    /// <summary>
    /// Moves every vertex through CurrentMatrix and takes the extents from the moved vertices.
    /// CurrentMatrix itself is kept until ResetMatrixList.
    /// </summary>
    public void ApplyModelMatrix()
    {
        float[] vertex = new float[3];
        float[] transformed = new float[3];
        foreach (Triangle triangle in m_Triangles)
        {
            for (int j = 0; j < 3; j++)
            {
                vertex[0] = triangle.Vertices[j].x;
                vertex[1] = triangle.Vertices[j].y;
                vertex[2] = triangle.Vertices[j].z;
                CurrentMatrix.GetTransformedVertex(vertex, transformed);
                triangle.Vertices[j].x = transformed[0];
                triangle.Vertices[j].y = transformed[1];
                triangle.Vertices[j].z = transformed[2];
            }
            triangle.normal = triangle.find_normal();
        }
        UpdateExtents(new ModelMatrix());
        ModifiedState = true;
    }

    public void ResetMatrixList()
    {
        CurrentMatrix = new ModelMatrix();
    }

    /// <summary>
    /// Writes the slicer's parameter file (work name with .crg; one "key value" per line, numbers
    /// with a '.' decimal point) and sets crgFileName, sliFileName (.sli, the slices the slicer
    /// writes) and sliMessageFileName (.msg, the slicer's messages). The layer thickness is the
    /// profile's when one is given, else the model's; raft is 1 when the model is built on a raft.
    /// </summary>
    public void CreateSliceParamsFile(string workName, MODEL_TYPE modelType, MaterialLayerThicknessDensityProfile profile)
    {
        crgFileName = Path.ChangeExtension(workName, ".crg");
        sliFileName = Path.ChangeExtension(workName, ".sli");
        sliMessageFileName = Path.ChangeExtension(workName, ".msg");
        float layerThickness = (profile != null) ? profile.LayerThickness : LayerThickness;
        using (StreamWriter writer = new StreamWriter(crgFileName))
        {
            writer.WriteLine("stl " + workName);
            writer.WriteLine("sli " + sliFileName);
            writer.WriteLine("message " + sliMessageFileName);
            writer.WriteLine("type " + modelType);
            writer.WriteLine("layer_thickness " + layerThickness.ToString("0.0####", CultureInfo.InvariantCulture));
            writer.WriteLine("raft " + (CreateRaft ? 1 : 0));
        }
    }

    private void AddTransform(float[,] transform)
    {
        float[,] current = CurrentMatrix.fMatrixData;
        float[,] product = new float[4, 4];
        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                for (int k = 0; k < 4; k++)
                {
                    product[i, j] += transform[i, k] * current[k, j];
                }
            }
        }
        CurrentMatrix.fMatrixData = product;
        UpdateExtents();
        ModifiedExtentState = true;
    }

    private void UpdateExtents()
    {
        UpdateExtents(CurrentMatrix);
    }

    private void UpdateExtents(ModelMatrix matrix)
    {
        float[] vertex = new float[3];
        float[] transformed = new float[3];
        for (int i = 0; i < 3; i++)
        {
            MinExtents[i] = (m_NumberOfTriangles > 0) ? float.MaxValue : 0.0F;
            MaxExtents[i] = (m_NumberOfTriangles > 0) ? float.MinValue : 0.0F;
        }
        foreach (Triangle triangle in m_Triangles)
        {
            for (int j = 0; j < 3; j++)
            {
                vertex[0] = triangle.Vertices[j].x;
                vertex[1] = triangle.Vertices[j].y;
                vertex[2] = triangle.Vertices[j].z;
                matrix.GetTransformedVertex(vertex, transformed);
                for (int i = 0; i < 3; i++)
                {
                    MinExtents[i] = Math.Min(MinExtents[i], transformed[i]);
                    MaxExtents[i] = Math.Max(MaxExtents[i], transformed[i]);
                }
            }
        }
    }
}
