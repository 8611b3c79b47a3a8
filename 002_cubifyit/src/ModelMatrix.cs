/// <summary>
/// A 4x4 transform (row i gives coordinate i of the transformed point; column 3 is the
/// translation). A new matrix is the identity.
/// </summary>
public class ModelMatrix
{
    public float[,] fMatrixData = new float[4, 4];

    public ModelMatrix()
    {
        for (int i = 0; i < 4; i++)
        {
            fMatrixData[i, i] = 1.0F;
        }
    }

    public void GetTransformedVertex(float[] vertex, float[] transformedVertex)
    {
        for (int i = 0; i < 3; i++)
        {
            transformedVertex[i] = fMatrixData[i, 0] * vertex[0] + fMatrixData[i, 1] * vertex[1] + fMatrixData[i, 2] * vertex[2] + fMatrixData[i, 3];
        }
    }
}
