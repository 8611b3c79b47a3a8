using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Axon
{
   /// <summary>
   /// Sequential layout so it matches the Win32 structure when marshalled; length must be set to
   /// its size before use.
   /// </summary>
   [Serializable]
   [StructLayout(LayoutKind.Sequential)]
   public struct WINDOWPLACEMENT
   {
      public int length;
      public int flags;
      public int showCmd;
      public POINT minPosition;
      public POINT maxPosition;
      public RECT normalPosition;
   }

   [Serializable]
   [StructLayout(LayoutKind.Sequential)]
   public struct POINT
   {
      public int X;
      public int Y;
   }

   [Serializable]
   [StructLayout(LayoutKind.Sequential)]
   public struct RECT
   {
      public int Left;
      public int Top;
      public int Right;
      public int Bottom;
   }

   /// <summary>
   /// Per-vertex callback used by the STL readers; percent is the load progress from 0 to 100.
   /// </summary>
   public delegate void AddVertexPointsDelegate(
       double pointX,
       double pointY,
       double pointZ,
       byte percent);

   public delegate void DELEGATE_UpdateBuildProgress(string phase, int percent);

   public delegate void DELEGATE_UpdateMulitBuildProgress(string phase);

   // printfill state
   // Inside -> 0% Jackets, no infill
   // Middle -> 40% Jackets, 6% infill
   // Outside -> all solid infill, no inner perims

   public enum PRINTFILL
   {
      AlmostHollow, // Inside -> 0% Jackets, no infill
      SemiHollow,   //Middle -> 40% Jackets, 6% infill
      SemiSolid     //Outside  -> all solid infill, no inner perims
   };

   /// <summary>
   /// PLA is pinned to 0, so stored values map to these members in order.
   /// </summary>
   public enum MATERIAL
   {
      PLA = 0,
      ABS,
      PLAABS
   };

   public enum MODEL_TYPE
   {
      STL = 0,        // stl placeholder
      STL_SUPPORTS,   // stl with supports
   };

   // for painting the surface for support placmenet
   enum PAINTBRSTATE
   {
      Idle,
      Init,
      Draw,
      Erase,
      ExtractBorder,
      FindTriIntersctns,
      CutMesh,
      TessellateHoles,
   };

   /// <summary>
   /// Inch values are scaled by 25.4 to millimetres when archives are loaded.
   /// </summary>
   public enum Units
   {
      Inch,
      MM
   };
}
