/*
 * Serializable rectangle held as four integer edges; the constructor takes them as left, top,
 * right, bottom.
 */
using System;

namespace AC.Launcher.Utility {
    [Serializable]
    public struct RECT {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public RECT(int left, int top, int right, int bottom) {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }
}
