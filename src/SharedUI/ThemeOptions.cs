/*
 * Holds the colours, panel opacity, scale, per-element size offsets and frame style a UI theme is
 * built from, with Default supplying a gold-on-dark set.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SharedUI
{
    /// <summary>
    /// Theme inputs. Struct default is all zeros (black, DeriveTones = false).
    /// Always start from <see cref="Default"/> and override only the fields you
    /// care about.
    /// </summary>
    internal struct ThemeOptions
    {
        /// <summary>
        /// Builds a fresh value on each read, and being a struct, a caller's overrides change only
        /// its own copy.
        /// </summary>
        public static ThemeOptions Default {
            get { return new ThemeOptions {
                Metal = new Color(0.80f, 0.62f, 0.26f, 1f),
                DeriveTones = true,
                Deep = new Color(0.26f, 0.17f, 0.05f, 1f),
                Bright = new Color(1.00f, 0.94f, 0.72f, 1f),
                Panel = new Color(0.075f, 0.065f, 0.051f, 1f),
                PanelOpacity = 0.955f,
                Text = new Color(0.90f, 0.86f, 0.75f, 1f),
                MutedText = new Color(0.60f, 0.56f, 0.48f, 1f),
                Scale = 1f,
                BodyDelta = 0, TitleDelta = 0, SubTitleDelta = 0, HeaderDelta = 0,
                ButtonDelta = 0, RowDelta = 0, FooterDelta = 0, FieldDelta = 0,
                Frame = FrameStyle.Gilt
            }; }
        }

        public Color Metal;
        /// <summary>
        /// True in Default; a zero-initialised struct has it false.
        /// </summary>
        public bool DeriveTones;
        public Color Deep;
        public Color Bright;
        public Color Panel;
        /// <summary>
        /// Default uses 0.955, so panels come out slightly translucent.
        /// </summary>
        public float PanelOpacity;
        public Color Text;
        public Color MutedText;
        /// <summary>
        /// Default is 1; a zero-initialised struct would have zero scale.
        /// </summary>
        public float Scale;
        /// <summary>
        /// These integer offsets are all zero in Default.
        /// </summary>
        public int BodyDelta;
        public int TitleDelta;
        public int SubTitleDelta;
        public int HeaderDelta;
        public int ButtonDelta;
        public int RowDelta;
        public int FooterDelta;
        public int FieldDelta;
        public FrameStyle Frame;
    }
}
