using System;

namespace SendCmd
{
    /// <summary>
    /// Spinner drawn at the current cursor position; the cursor is moved back so the next call
    /// overwrites the same cell.
    /// </summary>
    class ProgressCursor
    {
        private static int pos = 0;
        private static readonly char[] frames = { '|', '/', '-', '\\' };

        public static void Print()
        {
            // These console calls throw when output is redirected or there is no terminal; in that
            // case the spinner is simply not drawn.
            try
            {
                int x = Console.CursorLeft,
                    y = Console.CursorTop;
                Console.Write(frames[pos]);
                Console.SetCursorPosition(x, y);
                // Cycles pos through the four frames.
                pos = (pos + 1) % frames.Length;
            }
            catch (Exception)
            {
                // ignore, no problem in not displaying the cursor.
            }
        }
    }

}
