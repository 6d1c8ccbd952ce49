/*
 * Turns one encoded binding into an InputGlyph holding a sprite, label, tint and pad flag, for
 * input badges. Keyboard and mouse bindings keep a white tint and the short label from KeyBinds.
 * Pad bindings are decoded into a control index, and the result is chosen in a fixed order.
 * Imported art from KeyBinds.PadGlyphs comes first, then built-in PlayStation shapes for the four
 * face buttons, then generic sprites from Resources/Glyphs. ForAction only looks up the binding
 * for the active scheme and passes it to For.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace MelvaRex.Controls
{
    public static class InputGlyphs
    {
        /// <summary>
        /// Tints for the A, B, X and Y face buttons in the generic layout.
        /// </summary>
        static readonly Color FaceGreen  = new Color(0.25f, 0.78f, 0.35f);
        static readonly Color FaceRed    = new Color(0.92f, 0.28f, 0.28f);
        static readonly Color FaceBlue   = new Color(0.30f, 0.55f, 0.95f);
        static readonly Color FaceYellow = new Color(0.96f, 0.80f, 0.22f);

        static readonly Color Neutral    = Color.white;
        /// <summary>
        /// Tints for the PlayStation face buttons. Both the imported-art branch and the built-in
        /// shapes use them, so the two stay matched.
        /// </summary>
        static readonly Color PsBlue     = new Color(0.45f, 0.62f, 0.95f);
        static readonly Color PsRed      = new Color(0.94f, 0.42f, 0.45f);
        static readonly Color PsPink     = new Color(0.92f, 0.55f, 0.82f);
        static readonly Color PsGreen    = new Color(0.45f, 0.85f, 0.62f);

        /// <summary>
        /// Sprites are read from a Glyphs folder under Resources. Resources.Load returns null when
        /// no asset has that name, so the badge then gets no sprite.
        /// </summary>
        static Sprite Load(string name)
        {
            return Resources.Load<Sprite>("Glyphs/" + name);
        }

        // One glyph for one encoded binding (see KeyBinds.EncodePad), colored for
        // the pad that is plugged in right now.
        public static InputGlyph For(int bound)
        {
            var read = new InputGlyph
            {
                color = Neutral, label = KeyBinds.ShortLabel(bound), sprite = null, isPad = false
            };

            // Non-pad bindings go back with no sprite, white tint and the short label.
            if (!KeyBinds.IsPad(bound)) return read;
            read.isPad = true;
            // Pad codes count down from PadEncodingBase. For example, bound = PadEncodingBase - 3
            // gives control 3, which is Y or triangle.
            int control = KeyBinds.PadEncodingBase - bound;
            var kind = KeyBinds.ConnectedPadKind;

            // ---- The user's own imported art beats the built-in geometry logos. ----
            var art = KeyBinds.PadGlyphs != null ? KeyBinds.PadGlyphs.Get(kind, control) : null;
            // Imported art beats every built-in sprite. The label is cleared because the picture
            // already shows the button.
            if (art != null)
            {
                read.sprite = art;
                read.label = "";
                // A button logo already carries its letter inside the picture, so only a
                // bare fallback circle gets tinted the way the face buttons are colored below.
                read.color = Color.white;
                if (kind == KeyBinds.PadKind.PlayStation && control >= 0 && control <= 3)
                {
                    read.color = control == 0 ? PsBlue : control == 1 ? PsRed :
                                 control == 2 ? PsPink : PsGreen;
                }
                return read;
            }

            // ---- PlayStation ----
            if (kind == KeyBinds.PadKind.PlayStation && control >= 0 && control <= 3)
            {
                // Only controls 0 to 3 get PlayStation shapes. Higher PlayStation controls, such
                // as the d-pad, fall through to the generic sprites below.
                switch (control) {
                    case 0: read.sprite = Load("glyph_ps_cross");     read.color = PsBlue;  break;
                    case 1: read.sprite = Load("glyph_ps_circle");   read.color = PsRed;   break;
                    case 2: read.sprite = Load("glyph_ps_square");   read.color = PsPink;  break;
                    case 3: read.sprite = Load("glyph_ps_triangle"); read.color = PsGreen; break;
                }
                read.label = "";
                return read;
            }

            // ---- Xbox / generic (default) ----
            switch (control)
            {
                // A control outside 0 to 17 matches no case. It keeps the white tint and short
                // label with a null sprite, but isPad stays true.
                case 0: read.sprite = Load("glyph_button");      read.label = "A";      read.color = FaceGreen; break;
                case 1: read.sprite = Load("glyph_button");      read.label = "B";      read.color = FaceRed;   break;
                case 2: read.sprite = Load("glyph_button");      read.label = "X";      read.color = FaceBlue;  break;
                case 3: read.sprite = Load("glyph_button");      read.label = "Y";      read.color = FaceYellow;break;
                case 4: read.sprite = Load("glyph_dpad_up");     read.label = ""; break;
                case 5: read.sprite = Load("glyph_dpad_down");   read.label = ""; break;
                case 6: read.sprite = Load("glyph_dpad_left");   read.label = ""; break;
                case 7: read.sprite = Load("glyph_dpad_right");  read.label = ""; break;
                case 8: read.sprite = Load("glyph_plate");       read.label = "LB"; break;
                case 9: read.sprite = Load("glyph_plate");       read.label = "RB"; break;
                case 10: read.sprite = Load("glyph_plate");      read.label = "LT"; break;
                case 11: read.sprite = Load("glyph_plate");      read.label = "RT"; break;
                case 12: read.sprite = Load("glyph_plate");      read.label = "START";  break;
                case 13: read.sprite = Load("glyph_plate");      read.label = "SEL";    break;
                case 14: read.sprite = Load("glyph_stick_up");   read.label = ""; break;
                case 15: read.sprite = Load("glyph_stick_down"); read.label = ""; break;
                case 16: read.sprite = Load("glyph_stick_left"); read.label = ""; break;
                case 17: read.sprite = Load("glyph_stick_right");read.label = ""; break;
            }
            return read;
        }

        /// <summary>
        /// Slot 1 is the default. An unset slot is passed to For as it is, with no fallback to the
        /// other slot.
        /// </summary>
        public static InputGlyph ForAction(InputActionId action, int slot = 1)
        {
            return For(KeyBinds.Get(KeyBinds.ActiveScheme, action, slot));
        }
    }
}
