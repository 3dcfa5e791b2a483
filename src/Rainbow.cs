using System;

namespace LocalDeposit
{
    // Rainbow deposit value: a hue that cycles over time, spread across the
    // characters of the value.
    internal static class Rainbow
    {
        // Hue offset per character.
        public const float StepPerChar = 0.08f;

        // Hue in [0, 1) to RGB; s = v = 1 is a pure hue.
        public static void Hsv(float h, out float r, out float g, out float b)
        {
            // Wraps any hue into [0, 1): 1.3 becomes 0.3 and -0.2 becomes 0.8.
            h -= (float)Math.Floor(h);
            float x = h * 6f;
            // For h just under 1, h * 6f can round to 6.0. The % 6 below then maps it to case 0
            // (red).
            int i = (int)x;                 // 0..5
            float f = x - i;
            float falling = 1f - f;
            switch (i % 6)
            {
                case 0: r = 1f; g = f; b = 0f; break;
                case 1: r = falling; g = 1f; b = 0f; break;
                case 2: r = 0f; g = 1f; b = f; break;
                case 3: r = 0f; g = falling; b = 1f; break;
                case 4: r = f; g = 0f; b = 1f; break;
                default: r = 1f; g = 0f; b = falling; break;
            }
        }

        // #RRGGBB
        public static string Hex(float hue)
        {
            float r, g, b;
            Hsv(hue, out r, out g, out b);
            // Hue 0.5 gives (0, 1, 1), which is "#00FFFF".
            return "#" + CHex((int)Math.Round(r * 255)) + CHex((int)Math.Round(g * 255))
                       + CHex((int)Math.Round(b * 255));
        }

        private static string CHex(int v) { return v.ToString("X2"); }

        // Every character gets its own color tag, so the rainbow keeps sweeping.
        public static string Colorize(string text, float speed, double seconds)
        {
            if (string.IsNullOrEmpty(text)) { return ""; }
            // Computed in double before the cast, so large times keep their fraction. Speed 1 at
            // 2.25 s gives 0.25. Speed 0 always starts at red.
            float hue = (float)((seconds * speed) % 1.0);
            // Each character turns into 16: a 15-character tag plus the character itself.
            var sb = new System.Text.StringBuilder(text.Length * 17);
            for (int i = 0; i < text.Length; i++)
            {
                // No closing tags are written. With 0.08 per character, about 13 characters cover
                // the whole hue circle.
                sb.Append("<color=").Append(Hex(hue + i * StepPerChar)).Append('>').Append(text[i]);
            }
            return sb.ToString();
        }
    }
}
