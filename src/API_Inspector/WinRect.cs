/*
 * Integer rectangle and point structs with sequential field layout, matching the shapes of Win32
 * RECT and POINT so they can be passed to native calls.
 */
using System;
using System.Runtime.InteropServices;

namespace API_Inspector
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        /// <summary>
        /// Right and Bottom are edge coordinates, not a size; width is Right minus Left.
        /// </summary>
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public Rect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X;
        public int Y;

        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}
