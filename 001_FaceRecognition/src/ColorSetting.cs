/*
 * Holds a process-wide palette in static fields with public getters and setters, so every reader
 * sees the latest value assigned anywhere. Nothing notifies readers when a colour changes.
 * Controls that already copied a colour keep the old one until they read it again.
 */
namespace FaceRecognition
{
    using System.Drawing;

    public class ColorSetting
    {
        /// <summary>
        /// _colorBorder and _colorButtonSelect start with the same value but are separate fields;
        /// setting one leaves the other unchanged.
        /// </summary>
        private static Color _colorBorder = Color.FromArgb(0x2d, 0x9f, 230);
        private static Color _colorBack = Color.FromArgb(0xe1, 0xf3, 0xff);
        private static Color _colorButton = Color.FromArgb(0xc4, 0xe8, 0xff);
        private static Color _colorButtonSelect = Color.FromArgb(0x2d, 0x9f, 230);
        private static Color _colorButtonSelect2 = Color.FromArgb(0x5c, 0xc0, 0xfe);
        private static Color _colorButtonOK = Color.FromArgb(0xfe, 0x99, 1);
        /// <summary>
        /// Unlike the other colours this uses a named system colour rather than explicit RGB
        /// components.
        /// </summary>
        private static Color _colorDisEnable = Color.LightGray;

        public static System.Drawing.Color ColorBorder
        {
            get
            {
                return _colorBorder;
            }
            set
            {
                _colorBorder = value;
            }
        }

        public static System.Drawing.Color ColorButtonSelect
        {
            get
            {
                return _colorButtonSelect;
            }
            set
            {
                _colorButtonSelect = value;
            }
        }

        public static System.Drawing.Color ColorButton
        {
            get
            {
                return _colorButton;
            }
            set
            {
                _colorButton = value;
            }
        }

        public static System.Drawing.Color ColorButtonOK
        {
            get
            {
                return _colorButtonOK;
            }
            set
            {
                _colorButtonOK = value;
            }
        }

        public static System.Drawing.Color ColorButtonSelect2
        {
            get
            {
                return _colorButtonSelect2;
            }
            set
            {
                _colorButtonSelect2 = value;
            }
        }

        public static System.Drawing.Color ColorBack
        {
            get
            {
                return _colorBack;
            }
            set
            {
                _colorBack = value;
            }
        }

        public static System.Drawing.Color ColorDisEnable
        {
            get
            {
                return _colorDisEnable;
            }
            set
            {
                _colorDisEnable = value;
            }
        }
    }
}
