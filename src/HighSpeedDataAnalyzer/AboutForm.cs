/*
 * Builds a fixed-size About dialog entirely in code, sizing every control from the primary screen
 * so the layout scales with resolution. The constructor sets the window size and a spacing unit,
 * then calls the create methods in a fixed order that stacks the controls top to bottom. The order
 * matters because the field top carries the last row's bottom edge forward, and later methods read
 * the positions of controls built before them.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace HighSpeedDataAnalyzer
{
    public class AboutForm : Form
    {
        private const string VERSION = "Version 1.1.1";

        private Label labelProduct;
        private Label labelVersion;
        private PictureBox dravevioLogo;
        private Label labelDravevioCopyright;
        private PictureBox calberexLogo;
        private Label labelCalberexCopyright;
        private TextBox textBoxDescription;

        /// <summary>
        /// Y coordinate of the bottom edge of the last row placed; create methods read it to
        /// position their control, and those that start a new band overwrite it.
        /// </summary>
        private int top;
        /// <summary>
        /// Spacing unit equal to 1% of the primary screen height; gaps between rows are small
        /// multiples of it.
        /// </summary>
        private int margin;

        // CONSTRUCTORS

        public AboutForm()
        {
            Text = "About Angular Domain Analysis Module";
            // Window is 30% by 50% of the primary screen, so a 1920 by 1080 screen gives 576 by
            // 540 pixels and a margin of 10. ClientSize, which every create method uses, is
            // smaller than this by the border and title bar.
            Size = new Size(
                (int)(0.30 * Screen.PrimaryScreen.Bounds.Width),
                (int)(0.50 * Screen.PrimaryScreen.Bounds.Height));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;

            margin = (int)(0.01 * Screen.PrimaryScreen.Bounds.Height);
            top = 0;

            createProductLabel();
            createVersionLabel();
            createDravevioLogo();
            createDravevioCopyrightLabel();
            createCalberexLogo();
            createCalberexCopyrightLabel();
            createDescriptionTextBox();
        }

        private void createProductLabel()
        {
            labelProduct = new Label();
            labelProduct.Parent = this;
            labelProduct.Text = "Angular Domain Analysis Module";
            labelProduct.Location = new Point(margin, margin);
            labelProduct.Size = new Size(ClientSize.Width - 2 * margin, 50);
            labelProduct.Font = new Font(labelProduct.Font.FontFamily, 12);
            labelProduct.TextAlign = ContentAlignment.MiddleCenter;

            // With margin 10 this label spans y 10 to 60, so top becomes 60; the version label
            // then sits at y 70 and leaves top at 95.
            top = labelProduct.Top + labelProduct.Height;
        }

        private void createVersionLabel()
        {
            labelVersion = new Label();
            labelVersion.Parent = this;
            labelVersion.Text = VERSION;
            labelVersion.Location = new Point(margin, top + margin);
            labelVersion.Size = new Size(ClientSize.Width - 2 * margin, 25);
            labelVersion.Font = new Font(labelVersion.Font.FontFamily, 10);
            labelVersion.TextAlign = ContentAlignment.MiddleCenter;

            top = labelVersion.Top + labelVersion.Height;
        }

        private void createDravevioLogo()
        {
            dravevioLogo = new PictureBox();
            dravevioLogo.Parent = this;
            // The name must match an embedded resource exactly, including its namespace and folder
            // prefix, or no stream is found and no image can be loaded.
            dravevioLogo.Image = Image.FromStream(
                Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "HighSpeedDataAnalyzer.icons.dravevio-logo.png"));
            // Four margins below the version label, y 135 in the example. top is not advanced,
            // because the rows that follow are placed from this logo's own edges.
            dravevioLogo.Location = new Point(margin, top + 4 * margin);
            int w = (int)(ClientSize.Width * 0.25);
            // Height is the width times a fixed ratio, so the logo keeps the same shape at any
            // screen size; a 576-pixel client width gives w 144 and h 53.
            int h = (int)(w * 0.36908517350157727);
            dravevioLogo.Size = new Size(w, h);
            dravevioLogo.SizeMode = PictureBoxSizeMode.StretchImage;
        }

        private void createDravevioCopyrightLabel()
        {
            labelDravevioCopyright = new Label();
            labelDravevioCopyright.Parent = this;
            labelDravevioCopyright.Text = "© 2020 Northbrook Dynamics Co.";
            labelDravevioCopyright.Location = new Point(dravevioLogo.Right + 3 * margin, dravevioLogo.Top);
            // Starts at the logo's top and has the logo's height, so the centred text lines up
            // vertically with the logo.
            labelDravevioCopyright.Size = new Size(ClientSize.Width - dravevioLogo.Width, dravevioLogo.Height);
            labelDravevioCopyright.Font = new Font(labelDravevioCopyright.Font.FontFamily, 10);
            labelDravevioCopyright.TextAlign = ContentAlignment.MiddleCenter;
        }

        private void createCalberexLogo()
        {
            calberexLogo = new PictureBox();
            calberexLogo.Parent = this;
            calberexLogo.Image = Image.FromStream(
                Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "HighSpeedDataAnalyzer.icons.calberex-logo.png"));
            calberexLogo.Location = new Point(margin, dravevioLogo.Bottom + 2 * margin);
            // The second logo is 70% as wide as the first: from w 144 this gives w 100 and, after
            // truncation, h 77.
            int w = (int)(0.7 * dravevioLogo.Width);
            int h = (int)(w * 0.7714863498483316);
            calberexLogo.Size = new Size(w, h);
            calberexLogo.SizeMode = PictureBoxSizeMode.StretchImage;

            top = calberexLogo.Top + calberexLogo.Height;
        }

        private void createCalberexCopyrightLabel()
        {
            labelCalberexCopyright = new Label();
            labelCalberexCopyright.Parent = this;
            labelCalberexCopyright.Text = "© 2020 Calberex Technologies Inc.";
            labelCalberexCopyright.Location = new Point(labelDravevioCopyright.Left, calberexLogo.Top);
            labelCalberexCopyright.Size = new Size(labelDravevioCopyright.Width, calberexLogo.Height);
            labelCalberexCopyright.Font = new Font(labelCalberexCopyright.Font.FontFamily, 10);
            labelCalberexCopyright.TextAlign = ContentAlignment.MiddleCenter;
        }

        private void createDescriptionTextBox()
        {
            textBoxDescription = new TextBox();
            textBoxDescription.Parent = this;
            textBoxDescription.Location = new Point(margin, calberexLogo.Bottom + 3 * margin);
            textBoxDescription.Multiline = true;
            textBoxDescription.ReadOnly = true;
            textBoxDescription.ScrollBars = ScrollBars.Both;
            // Fills the rest of the client area: the box starts three margins below the second
            // logo and ends one margin above the bottom edge.
            textBoxDescription.Size = new Size(
                ClientSize.Width - 2 * margin,
                ClientSize.Height - calberexLogo.Bottom - 4 * margin);
            textBoxDescription.TabStop = false;
            // Lines are broken with \r\n because a multiline TextBox starts a new line only on a
            // carriage return and line feed pair.
            textBoxDescription.Text =
                "Angular Domain Analysis Module (ADAM) was developed in a joint effort by Northbrook " +
                "Dynamics Co. and Calberex Technologies Inc.\r\n" +
                "Embedded ADAM code compilation is performed using GCC compiler. GCC compiler was " +
                "developed by the GNU Project and is distributed under GPL license.\r\n\r\n" +
                "ADAM software is protected by international copyright laws.\r\n" +
                "For technical assistance, please email support@calberex.example.";
        }
    }
}
