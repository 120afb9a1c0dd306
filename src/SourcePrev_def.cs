using System;
using System.Drawing;
using System.Threading;

namespace LordeNo
{
    /// <summary>
    /// Draws the source preview strip beside the editor on its own thread: each line of
    /// LnxCompiler.SourceChecker_TXT as a short bar scaled to SourceChecker_image_Heigth, search hits,
    /// the error line, breakpoints and the visible window. The finished image replaces
    /// LnxCompiler.SourceChecker_image while the old one is locked, the lock the editor's timer takes.
    /// </summary>
    public class SourcePrev_def
    {
        const int Width = 48;
        public volatile bool Exit;

        public void SourceChecker()
        {
            while (!Exit)
            {
                if (LnxCompiler.SourceChecker_Refresh && LnxCompiler.SourceChecker_TXT != null && LnxCompiler.SourceChecker_image_Heigth > 0)
                {
                    LnxCompiler.SourceChecker_Refresh = false;
                    try
                    {
                        Image New = Draw(LnxCompiler.SourceChecker_TXT, LnxCompiler.SourceChecker_image_Heigth);
                        Image Old = LnxCompiler.SourceChecker_image;
                        if (Old == null) LnxCompiler.SourceChecker_image = New;
                        else lock (Old) LnxCompiler.SourceChecker_image = New;
                    }
                    catch { }
                }
                Thread.Sleep(50);
            }
        }

        static Image Draw(string Txt, int H)
        {
            string[] Lines = Txt.Split('\n');
            float Scale = (float)H / Lines.Length;
            float LineH = Math.Min(3f, Math.Max(1f, Scale));
            string Search = LnxCompiler.SearchText ?? "";
            Bitmap Bmp = new Bitmap(Width, H);
            using (Graphics G = Graphics.FromImage(Bmp))
            using (SolidBrush Code = new SolidBrush(Color.FromArgb(90, 90, 140)))
            using (SolidBrush Label = new SolidBrush(Color.Teal))
            using (SolidBrush Comment = new SolidBrush(Color.FromArgb(150, 190, 150)))
            {
                G.Clear(Color.White);
                // The visible window: CursorPosX is the first line shown, RadkuVokne the lines that fit.
                G.FillRectangle(Brushes.Gainsboro, 0, LnxCompiler.CursorPosX * Scale, Width, Math.Max(2f, LnxCompiler.RadkuVokne * Scale));
                for (int i = 0; i < Lines.Length; i++)
                {
                    string L = Lines[i];
                    float Y = i * Scale;
                    if (i == LnxCompiler.Nahled_ErrorLine) { G.FillRectangle(Brushes.Red, 0, Y, Width, Math.Max(2f, LineH)); continue; }
                    if (Search.Length > 1 && L.IndexOf(Search, StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        G.FillRectangle(Brushes.Orange, 0, Y, Width, Math.Max(2f, LineH));
                        continue;
                    }
                    // Two columns per pixel; a tab runs to the next multiple of 8 columns.
                    int Col = 0, Start = -1;
                    bool InComment = false;
                    for (int c = 0; c < L.Length && Col < Width * 2; c++)
                    {
                        char Ch = L[c];
                        if (Ch == ';') InComment = true;
                        if (Ch == '\t') { Col = (Col / 8 + 1) * 8; continue; }
                        if (Ch == ' ' || Ch == '\r') { Col++; continue; }
                        if (Start == -1) Start = Col;
                        Brush B = InComment ? Comment : (Start == 0 ? Label : Code);
                        G.FillRectangle(B, Col / 2f, Y, 0.5f, LineH);
                        Col++;
                    }
                    if (L.StartsWith("●")) G.FillRectangle(Brushes.Red, 0, Y, 3, Math.Max(2f, LineH));
                }
            }
            return Bmp;
        }
    }
}
