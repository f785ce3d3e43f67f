/*
 * Serializable pair of integer X and Y coordinates.
 */
using System;

namespace AC.Launcher.Utility {
    [Serializable]
    public struct POINT {
        public int X;
        public int Y;

        public POINT(int x, int y) {
            X = x;
            Y = y;
        }
    }
}
