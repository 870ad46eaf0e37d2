using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using FenreRio.UX;

namespace FenreRio.UX
{
    public class CustomTooltip : Form
    {
        private const int m_borderThickness = 2;
        private const int m_labelX = 4;
        private const int m_labelY = 4;
        private Label? m_label;

        private IContainer components = null;
        private Panel m_backPanel;

        public int MaxWidth = 200;

        public CustomTooltip()
        {
            InitializeComponent();
            SetColor(Color.LightYellow);
        }

        public CustomTooltip(string text) : this()
        {
            SetText(text);
        }

        /// <summary>
        /// Sets backcolor
        /// </summary>
        public void SetColor(Color color)
        {
            BackColor = color;
            m_backPanel.BackColor = color;
        }

        /// <summary>
        /// Calculates required size from text and sets appropriate size and location
        /// </summary>
        public void SetText(string text)
        {
            if (m_label == null)
            {
                m_label = new Label();
                m_backPanel.Controls.Add(m_label);
            }

            m_label.Text = text;

            using (var g = CreateGraphics())
            {
                var size = g.MeasureString(text, m_label.Font, MaxWidth);
                m_label.SetBounds(
                    m_labelX, m_labelY, 
                    (int)System.Math.Ceiling(size.Width),
                    (int)System.Math.Ceiling(size.Height));

                Size = new Size(
                    m_borderThickness * 2 + m_labelX * 2 + m_label.Width,
                    m_borderThickness * 2 + m_labelY * 2 + m_label.Height
                );
            }
        }

        /// <summary>
        /// Sets the location for the tooltip
        /// </summary>
        public void SetLocation(Point cursorPosition)
        {
            var desiredY = cursorPosition.Y + 20;   // below cursor
            var desiredX = cursorPosition.X + 10;

            // if it can't be displayed below cursor without
            // hitting the edge of the desktop then put it
            // above the cursor instead

            if (cursorPosition.Y + Size.Height > Screen.PrimaryScreen.Bounds.Height)
            {
                desiredY = cursorPosition.Y - 5 - Height;
            }

            if (cursorPosition.X + Size.Width > Screen.PrimaryScreen.Bounds.Width)
            {
                desiredX = cursorPosition.X - Width - 5;
            }
            Location = new Point(desiredX, desiredY);
        }


        protected override bool ShowWithoutActivation => true;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_backPanel = new Panel();
            this.SuspendLayout();
            this.m_backPanel.BorderStyle = BorderStyle.FixedSingle;
            this.m_backPanel.Dock = DockStyle.Fill;
            this.m_backPanel.Location = new Point(0, 0);
            this.m_backPanel.Name = "m_backPanel";
            this.m_backPanel.Size = new Size(346, 83);
            this.m_backPanel.TabIndex = 0;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(346, 83);
            this.Controls.Add(this.m_backPanel);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "CustomTooltip";
            this.Text = "CustomTooltip";
            this.ResumeLayout(false);
        }
        #endregion

    }
}
