namespace Cubify
{
   /// <summary>
   /// Inch values are scaled by 25.4 to millimetres when archives are loaded. Inch is 0 and MM
   /// is 1: the value is handed to the native build library as an int.
   /// </summary>
   public enum Units
   {
      Inch,
      MM
   };

   public enum MODEL_TYPE
   {
      STL = 0,        // stl placeholder
      STL_SUPPORTS,   // stl with supports
   };

   /// <summary>
   /// Fill density of the part: High takes the low hatch spacing, SemiSolid the high one and
   /// Medium the medium one.
   /// </summary>
   public enum PRINTFILL
   {
      Medium,
      High,
      SemiSolid
   };

   /// <summary>
   /// Outside shell thickness; picks CUBE_THIN_SHELL, CUBE_MEDIUM_SHELL or CUBE_THICK_SHELL
   /// boundaries.
   /// </summary>
   public enum OUTSIDESHELL
   {
      Thin,
      Medium,
      Thick
   };

   /// <summary>
   /// A colour with red, green and blue from 0 to 255.
   /// </summary>
   public struct RGBColor
   {
      public int red;
      public int green;
      public int blue;
   }
}
