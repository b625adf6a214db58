/*
 * Draws a rounded, optionally bordered button-like control whose background colour, background
 * image, border and caption are all painted in OnPaint. The mouse handlers switch BackColor and
 * BackgroundImage between the press and default values. IsSelected and KeepSelected decide which
 * of those values stay after the mouse is released or leaves. OnPaint clips the control to the
 * path from GraphicsPathHelperF.CreatePathF, fills it when no background image is set, and strokes
 * the border. It then draws MyText either wrapped in the client rectangle or at a measured,
 * aligned point. Most property setters only store a value and leave the visible change to the next
 * paint.
 */
namespace FaceRecognition
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Design;
    using System.Drawing.Drawing2D;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;

    /// <summary>
    /// Derives from UserControl so its properties show in the designer; isSelected is never changed
    /// by a click here, only through the IsSelected property.
    /// </summary>
    public class ButtonEx2F : UserControl
    {
        /// <summary>
        /// Image shown while the mouse is down; after release or leave it stays only when both
        /// isSelected and keepSelected are true. When it is null, the current BackgroundImage is
        /// left in place.
        /// </summary>
        private Image pressImage = null;
        /// <summary>
        /// Image restored on mouse-up or leave unless the selected-and-kept case applies; the
        /// DefaultImage setter also shows it at once.
        /// </summary>
        private Image defaultImage = null;
        /// <summary>
        /// Must be true, together with a non-null font and non-empty text, for OnPaint to draw
        /// MyText at all.
        /// </summary>
        private bool drawMyText = false;
        /// <summary>
        /// True draws the text wrapped inside the client rectangle with StringFormat alignment and
        /// ignores MyTextLocation; false measures the text and places it at a computed offset.
        /// </summary>
        private bool myTextWrapModel = false;
        /// <summary>
        /// Passed with radius to CreatePathF for both the clipping region and the border path.
        /// </summary>
        private RoundStyleF roundStyle = RoundStyleF.None;
        /// <summary>
        /// Switches OnPaint between filling and stroking the inset border path, and filling the
        /// full clipping path with no stroke.
        /// </summary>
        private bool drawBorder = false;
        /// <summary>
        /// Picks pressColor over defaultColor after mouse-up or leave, and pressBorderColor over
        /// borderColor when the border is painted.
        /// </summary>
        private bool isSelected = false;
        /// <summary>
        /// Only affects the image choice in the mouse-up and leave handlers; the colour choice
        /// there looks at isSelected alone.
        /// </summary>
        private bool keepSelected = false;

        public ButtonEx2F()
        {
            // UserPaint with AllPaintingInWmPaint routes all drawing through OnPaint, and the
            // double buffer draws off-screen first so fill, border and text reach the screen
            // together without flicker.
            base.SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
            // Only down, up and leave are handled; there is no enter or hover state, so the look
            // changes only on these three events.
            base.MouseDown += new MouseEventHandler(this.PlButton_MouseDown);
            base.MouseUp += new MouseEventHandler(this.PlButton_MouseUp);
            base.MouseLeave += new EventHandler(this.PlButton_MouseLeave);
        }

        /// <summary>
        /// Shows the pressed look whatever isSelected is; each assignment has its own try, so a
        /// failure while setting the colour still lets the image change.
        /// </summary>
        private void PlButton_MouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                base.BackColor = this.pressColor;
            }
            catch
            {
            }
            try
            {
                // With no press image, the background image already showing stays during the
                // press.
                if (this.pressImage != null)
                {
                    base.BackgroundImage = this.pressImage;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the same released look as PlButton_MouseUp, so the two handlers have to be
        /// changed together.
        /// </summary>
        private void PlButton_MouseLeave(object sender, EventArgs e)
        {
            try
            {
                // The colour follows isSelected only: a selected control keeps pressColor even
                // when keepSelected is false.
                if (this.isSelected)
                {
                    base.BackColor = this.pressColor;
                }
                else
                {
                    base.BackColor = this.defaultColor;
                }
            }
            catch
            {
            }
            try
            {
                // The pressed image stays only when the control is selected and kept. Otherwise,
                // if defaultImage is null, whatever image is showing remains, such as pressImage
                // from mouse-down.
                if (this.isSelected && this.keepSelected)
                {
                    if (this.pressImage != null)
                    {
                        base.BackgroundImage = this.pressImage;
                    }
                }
                else if (this.defaultImage != null)
                {
                    base.BackgroundImage = this.defaultImage;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decides what remains visible after a click; isSelected is only read here, never changed.
        /// </summary>
        private void PlButton_MouseUp(object sender, MouseEventArgs e)
        {
            try
            {
                if (this.isSelected)
                {
                    base.BackColor = this.pressColor;
                }
                else
                {
                    base.BackColor = this.defaultColor;
                }
            }
            catch
            {
            }
            // Example: isSelected true and keepSelected false give BackColor = pressColor but
            // BackgroundImage = defaultImage.
            try
            {
                if (this.isSelected && this.keepSelected)
                {
                    if (this.pressImage != null)
                    {
                        base.BackgroundImage = this.pressImage;
                    }
                }
                else if (this.defaultImage != null)
                {
                    base.BackgroundImage = this.defaultImage;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The attributes list the property in the designer grid under the given category, and
        /// DefaultValue lets the designer tell when the value differs from null.
        /// </summary>
        [Browsable(true), Category("外观"), DefaultValue(typeof(Image), "null"), Description("弹起状态显示的图片"), EditorBrowsable(EditorBrowsableState.Always)]
        public Image DefaultImage
        {
            get
            {
                return this.defaultImage;
            }
            // Shows the new image immediately, even while the control is selected or pressed; the
            // next mouse-up or leave may replace it.
            set
            {
                try
                {
                    this.defaultImage = value;
                    base.BackgroundImage = this.defaultImage;
                }
                catch
                {
                }
            }
        }

        [Browsable(true), Category("外观"), DefaultValue(typeof(Color), "Transparent"), Description("弹起状态显示的背景色"), EditorBrowsable(EditorBrowsableState.Always)]
        public System.Drawing.Color DefaultColor
        {
            get
            {
                return this.defaultColor;
            }
            // Assigning BackColor makes the base control repaint, so unlike most setters here the
            // change shows at once; isSelected is not consulted.
            set
            {
                try
                {
                    this.defaultColor = value;
                    base.BackColor = this.defaultColor;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The Region is set from the outer path before anything is filled, so later drawing is
        /// clipped to the rounded shape, and the text is drawn last so it sits above fill and
        /// border. The whole body is in one try, so an exception ends this paint with whatever was
        /// already drawn.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Color borderColor;
            try
            {
                // Anti-aliasing smooths the curved edges of both the fill and the border.
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // base.OnPaint raises the Paint event before the custom drawing, so handlers
                // attached to Paint draw underneath the fill.
                base.OnPaint(e);
                using (GraphicsPath path = GraphicsPathHelperF.CreatePathF(base.ClientRectangle, this.radius, this.roundStyle, 0f))
                {
                    // A new Region from the outer path is assigned on every paint, so changes to
                    // radius, round style or size apply at the next paint; pixels outside the path
                    // are neither drawn nor hit by the mouse.
                    base.Region = new Region(path);
                    if (this.drawBorder)
                    {
                        RectangleF rectF = base.ClientRectangle;
                        // Example: a 100 by 40 client rectangle becomes (1, 1, 98, 38).
                        rectF.Inflate(-1f, -1f);
                        // A pen width that is not a multiple of 2, such as 1 or 1.5, shrinks the
                        // rectangle by a further half pixel, so the 98 by 38 example becomes 97.5
                        // by 37.5; a width of 2 keeps it.
                        if ((this.borderWidth % 2f) != 0f)
                        {
                            rectF.Width -= 0.5f;
                            rectF.Height -= 0.5f;
                        }
                        using (GraphicsPath path2 = GraphicsPathHelperF.CreatePathF(rectF, this.radius, this.roundStyle, 0f))
                        {
                            // The fill is skipped when a background image is set, so the image
                            // painted with the background stays visible.
                            if (base.BackgroundImage == null)
                            {
                                // A disabled control is filled with disenableColor instead of
                                // BackColor; the border colour does not depend on Enabled.
                                if (base.Enabled)
                                {
                                    using (SolidBrush brush = new SolidBrush(base.BackColor))
                                    {
                                        e.Graphics.FillPath(brush, path2);
                                    }
                                }
                                else
                                {
                                    using (SolidBrush brush = new SolidBrush(this.disenableColor))
                                    {
                                        e.Graphics.FillPath(brush, path2);
                                    }
                                }
                            }
                            // The border switches to pressBorderColor because of isSelected alone,
                            // not because the mouse is down.
                            borderColor = this.borderColor;
                            if (this.isSelected)
                            {
                                borderColor = this.pressBorderColor;
                            }
                            using (System.Drawing.Pen pen = new System.Drawing.Pen(borderColor, this.borderWidth))
                            {
                                e.Graphics.DrawPath(pen, path2);
                            }
                        }
                    }
                    else if (base.BackgroundImage == null)
                    {
                        // Without a border the whole outer path is filled, out to the edge of the
                        // clipping region.
                        if (base.Enabled)
                        {
                            using (SolidBrush brush = new SolidBrush(base.BackColor))
                            {
                                e.Graphics.FillPath(brush, path);
                            }
                        }
                        else
                        {
                            using (SolidBrush brush = new SolidBrush(this.disenableColor))
                            {
                                e.Graphics.FillPath(brush, path);
                            }
                        }
                    }
                }
                // All three conditions must hold; DrawMyText false or an empty MyText skips text
                // drawing entirely.
                if (this.drawMyText && ((this.myTextFont != null) && !string.IsNullOrEmpty(this.myText)))
                {
                    if (this.myTextWrapModel)
                    {
                        // In this mode the text is laid out in the whole client rectangle, so long
                        // text wraps at the control's width and MyTextLocation is not used.
                        StringFormat stringFormat = new StringFormat();
                        switch (this.myTextAlign)
                        {
                            case ContentAlignment.TopCenter:
                                stringFormat.LineAlignment = StringAlignment.Near;
                                stringFormat.Alignment = StringAlignment.Center;
                                break;

                            case ContentAlignment.TopRight:
                                stringFormat.LineAlignment = StringAlignment.Near;
                                stringFormat.Alignment = StringAlignment.Far;
                                break;

                            case ContentAlignment.MiddleLeft:
                                stringFormat.LineAlignment = StringAlignment.Center;
                                stringFormat.Alignment = StringAlignment.Near;
                                break;

                            case ContentAlignment.MiddleCenter:
                                stringFormat.LineAlignment = StringAlignment.Center;
                                stringFormat.Alignment = StringAlignment.Center;
                                break;

                            case ContentAlignment.MiddleRight:
                                stringFormat.LineAlignment = StringAlignment.Center;
                                stringFormat.Alignment = StringAlignment.Far;
                                break;

                            case ContentAlignment.BottomLeft:
                                stringFormat.LineAlignment = StringAlignment.Far;
                                stringFormat.Alignment = StringAlignment.Near;
                                break;

                            case ContentAlignment.BottomCenter:
                                stringFormat.LineAlignment = StringAlignment.Far;
                                stringFormat.Alignment = StringAlignment.Center;
                                break;

                            case ContentAlignment.BottomRight:
                                stringFormat.LineAlignment = StringAlignment.Far;
                                stringFormat.Alignment = StringAlignment.Far;
                                break;

                            // TopLeft, the default alignment, has no case of its own and lands
                            // here with Near on both axes.
                            default:
                                stringFormat.LineAlignment = StringAlignment.Near;
                                stringFormat.Alignment = StringAlignment.Near;
                                break;
                        }
                        using (SolidBrush brush = new SolidBrush(this.myTextColor))
                        {
                            e.Graphics.DrawString(this.myText, this.myTextFont, brush, base.ClientRectangle, stringFormat);
                        }
                    }
                    else
                    {
                        SizeF textSize = SizeF.Empty;
                        float x = 0f;
                        float y = 0f;
                        // The size is measured against the control's size, and the offsets below
                        // use the whole client rectangle, so a partial repaint keeps the position.
                        textSize = e.Graphics.MeasureString(this.myText, this.myTextFont, new System.Drawing.Size(base.Width, base.Height));
                        // TopLeft has no case, so x and y stay 0 and the text starts at
                        // MyTextLocation alone.
                        switch (this.myTextAlign)
                        {
                            case ContentAlignment.TopCenter:
                                // Example: client width 100 and text width 40 give x = (100 - 40)
                                // / 2 = 30 before MyTextLocation is added.
                                x = (base.ClientRectangle.Width - textSize.Width) / 2f;
                                break;

                            case ContentAlignment.TopRight:
                                // Right alignment puts the text's right edge on the client edge;
                                // text wider than the control gives a negative x, and its start is
                                // clipped.
                                x = base.ClientRectangle.Width - textSize.Width;
                                break;

                            case ContentAlignment.MiddleLeft:
                                y = (base.ClientRectangle.Height - textSize.Height) / 2f;
                                break;

                            case ContentAlignment.MiddleCenter:
                                x = (base.ClientRectangle.Width - textSize.Width) / 2f;
                                y = (base.ClientRectangle.Height - textSize.Height) / 2f;
                                break;

                            case ContentAlignment.MiddleRight:
                                x = base.ClientRectangle.Width - textSize.Width;
                                y = (base.ClientRectangle.Height - textSize.Height) / 2f;
                                break;

                            case ContentAlignment.BottomLeft:
                                y = base.ClientRectangle.Height - textSize.Height;
                                break;

                            case ContentAlignment.BottomCenter:
                                x = (base.ClientRectangle.Width - textSize.Width) / 2f;
                                y = base.ClientRectangle.Height - textSize.Height;
                                break;

                            case ContentAlignment.BottomRight:
                                x = base.ClientRectangle.Width - textSize.Width;
                                y = base.ClientRectangle.Height - textSize.Height;
                                break;
                        }
                        // Example for MiddleRight: client 100 by 30 and measured text 40 by 12
                        // give x = 60 and y = 9, and a MyTextLocation of (2, -1) moves the text to
                        // (62, 8).
                        x += this.myTextLocation.X;
                        y += this.myTextLocation.Y;
                        using (SolidBrush brush = new SolidBrush(this.myTextColor))
                        {
                            // Drawing at a point does no wrapping, so text that runs past the
                            // region edge is cut off rather than moved to a new line.
                            e.Graphics.DrawString(this.myText, this.myTextFont, brush, x, y);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        [EditorBrowsable(EditorBrowsableState.Always), DefaultValue(typeof(bool), "false"), Description("表示控件是否被选中"), Browsable(true), Category("外观")]
        public bool IsSelected
        {
            get
            {
                return this.isSelected;
            }
            // Stores the flag and repaints, so the border colour follows at once; the mouse-up
            // state appears on the next mouse event.
            set
            {
                this.isSelected = value;
                base.Invalidate();
            }
        }

        /// <summary>
        /// Read only by the mouse-up and leave handlers, so a change shows after the next of those
        /// events, not at once.
        /// </summary>
        [DefaultValue(typeof(bool), "false"), Description("表示当控件被选中后是否维持选中状态"), EditorBrowsable(EditorBrowsableState.Always), Browsable(true), Category("外观")]
        public bool KeepSelected
        {
            get
            {
                return this.keepSelected;
            }
            set
            {
                this.keepSelected = value;
            }
        }

        /// <summary>
        /// Used only when Enabled is false and no background image is set; the setter does not
        /// repaint, so a change appears on the next paint.
        /// </summary>
        [Browsable(true), Category("外观"), DefaultValue(typeof(Color), "Transparent"), Description("禁用状态下显示的背景色"), EditorBrowsable(EditorBrowsableState.Always)]
        public System.Drawing.Color DisenableColor
        {
            get
            {
                return this.disenableColor;
            }
            set
            {
                try
                {
                    this.disenableColor = value;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Setting this does not invalidate, so the text appears or disappears at the next repaint,
        /// for example after MyText is set.
        /// </summary>
        [Description("是否绘制文本"), EditorBrowsable(EditorBrowsableState.Always), Browsable(true), Category("外观"), DefaultValue(typeof(bool), "false")]
        public bool DrawMyText
        {
            get
            {
                return this.drawMyText;
            }
            set
            {
                this.drawMyText = value;
            }
        }

        /// <summary>
        /// Used for the border when drawBorder is true and isSelected is false.
        /// </summary>
        [Browsable(true), Category("外观"), Description("边框颜色"), EditorBrowsable(EditorBrowsableState.Always), DefaultValue(typeof(Color), "Transparent")]
        public System.Drawing.Color BorderColor
        {
            get
            {
                return this.borderColor;
            }
            set
            {
                try
                {
                    this.borderColor = value;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Also decides which path is filled: the inset border path when true, the full path when
        /// false.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Always), DefaultValue(typeof(bool), "false"), Description("是否绘制边框"), Browsable(true), Category("外观")]
        public bool DrawBorder
        {
            get
            {
                return this.drawBorder;
            }
            set
            {
                this.drawBorder = value;
            }
        }

        /// <summary>
        /// Serves both as the pen width and, through its remainder modulo 2, as the test for the
        /// half-pixel shrink of the border rectangle.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Always), Browsable(true), Description("边框宽度"), Category("外观"), DefaultValue(typeof(uint), "1")]
        public float BorderWidth
        {
            get
            {
                return this.borderWidth;
            }
            set
            {
                this.borderWidth = value;
            }
        }

        /// <summary>
        /// Stored only; it is shown on the next mouse-down.
        /// </summary>
        [Category("外观"), EditorBrowsable(EditorBrowsableState.Always), DefaultValue(typeof(Image), "null"), Description("按下状态显示的图片"), Browsable(true)]
        public Image PressImage
        {
            get
            {
                return this.pressImage;
            }
            set
            {
                this.pressImage = value;
            }
        }

        /// <summary>
        /// The alignment maps to StringFormat settings in wrap mode and to measured offsets
        /// otherwise; TopLeft gives the zero offset.
        /// </summary>
        [Category("外观"), Description("文本的对齐方式"), DefaultValue(typeof(ContentAlignment), "TopLeft"), Browsable(true), EditorBrowsable(EditorBrowsableState.Always)]
        public ContentAlignment MyTextAlign
        {
            get
            {
                return this.myTextAlign;
            }
            set
            {
                this.myTextAlign = value;
            }
        }

        /// <summary>
        /// Selects which of the two text drawing paths OnPaint uses.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Always), DefaultValue(typeof(ContentAlignment), "false"), Description("文本的对齐方式"), Browsable(true), Category("外观")]
        public bool MyTextWrapModel
        {
            get
            {
                return this.myTextWrapModel;
            }
            set
            {
                this.myTextWrapModel = value;
            }
        }

        [Browsable(true), Category("外观"), Description("按钮上显示的文本"), EditorBrowsable(EditorBrowsableState.Always), DefaultValue(typeof(string), "")]
        public string MyText
        {
            get
            {
                return this.myText;
            }
            // Null is stored as an empty string so the getter never returns null, and the setter
            // repaints so the new caption shows at once.
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    this.myText = string.Empty;
                }
                else
                {
                    this.myText = value;
                }
                base.Invalidate();
            }
        }

        [EditorBrowsable(EditorBrowsableState.Always), DefaultValue(typeof(System.Drawing.Font), "宋体,9f"), Category("外观"), Description("文本字体"), Browsable(true)]
        public System.Drawing.Font MyTextFont
        {
            get
            {
                return this.myTextFont;
            }
            // A null font is ignored and the previous font is kept.
            set
            {
                if (value != null)
                {
                    this.myTextFont = value;
                }
            }
        }

        /// <summary>
        /// A new SolidBrush is made from this colour on each paint that draws text.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Always), DefaultValue(typeof(Color), "Black"), Browsable(true), Description("文本的颜色"), Category("外观")]
        public System.Drawing.Color MyTextColor
        {
            get
            {
                return this.myTextColor;
            }
            set
            {
                this.myTextColor = value;
            }
        }

        /// <summary>
        /// Added to the aligned position only when MyTextWrapModel is false; negative values move
        /// the text left or up.
        /// </summary>
        [Description("文本的左上角坐标"), EditorBrowsable(EditorBrowsableState.Always), Category("外观"), Browsable(true), DefaultValue(typeof(System.Drawing.Point), "0,0")]
        public System.Drawing.Point MyTextLocation
        {
            get
            {
                return this.myTextLocation;
            }
            set
            {
                this.myTextLocation = value;
            }
        }

        /// <summary>
        /// Applied on mouse-down, and kept after release or leave while isSelected is true.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Always), DefaultValue(typeof(Color), "Transparent"), Browsable(true), Description("按下状态显示的背景色"), Category("外观")]
        public System.Drawing.Color PressColor
        {
            get
            {
                return this.pressColor;
            }
            set
            {
                this.pressColor = value;
            }
        }

        /// <summary>
        /// Takes effect at the next paint, where it reshapes both the clipping region and the
        /// border path.
        /// </summary>
        [DefaultValue(typeof(RoundStyleF), "None"), EditorBrowsable(EditorBrowsableState.Always), Description("圆角样式"), Category("外观"), Browsable(true)]
        public RoundStyleF RoundStyle
        {
            get
            {
                return this.roundStyle;
            }
            set
            {
                this.roundStyle = value;
            }
        }

        /// <summary>
        /// Takes effect at the next paint, where it is passed to CreatePathF with the round style.
        /// </summary>
        [DefaultValue(typeof(int), "6"), EditorBrowsable(EditorBrowsableState.Always), Description("圆角的弧度"), Browsable(true), Category("外观")]
        public int Radius
        {
            get
            {
                return this.radius;
            }
            set
            {
                this.radius = value;
            }
        }

        /// <summary>
        /// Drawn only when both drawBorder and isSelected are true.
        /// </summary>
        [DefaultValue(typeof(Color), "Transparent"), Description("按下时的边框颜色"), EditorBrowsable(EditorBrowsableState.Always), Category("外观"), Browsable(true)]
        public System.Drawing.Color PressBorderColor
        {
            get
            {
                return this.pressBorderColor;
            }
            set
            {
                this.pressBorderColor = value;
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these defaults are in place
        /// before the handlers are attached, even though they are declared after the properties.
        /// </summary>
        private string myText = string.Empty;
        private System.Drawing.Color myTextColor = System.Drawing.Color.Black;
        /// <summary>
        /// Created once per control and kept until it is replaced through MyTextFont.
        /// </summary>
        private System.Drawing.Font myTextFont = new System.Drawing.Font("宋体", 9f);
        private Point myTextLocation = Point.Empty;
        private System.Drawing.Color pressColor = System.Drawing.Color.Transparent;
        private System.Drawing.Color defaultColor = System.Drawing.Color.Transparent;
        private ContentAlignment myTextAlign = ContentAlignment.TopLeft;
        private int radius = 6;
        /// <summary>
        /// 1 is odd, so by default the border rectangle gets the extra half-pixel shrink.
        /// </summary>
        private float borderWidth = 1f;
        private System.Drawing.Color borderColor = System.Drawing.Color.Transparent;
        private System.Drawing.Color pressBorderColor = System.Drawing.Color.Transparent;
        private System.Drawing.Color disenableColor = System.Drawing.Color.Transparent;
    }
}
