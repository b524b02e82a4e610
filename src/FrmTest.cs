/*
 * Shows a picture and a Gaussian-blurred copy of it side by side, with the blurring done by
 * routines in a native library. Each run copies the source bitmap's pixels into the destination
 * bitmap, blurs the destination in place with the scroll bar's value as radius, and shows the
 * elapsed milliseconds in the title bar. A run happens when the form loads, when a file is opened
 * and on each scroll event. The Busy flag is true only while a run is in progress.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace GuassBlurTest
{
    public class FrmTest : Form
    {
        private System.ComponentModel.IContainer components;
        private PictureBox PicDest;
        private PictureBox PicSrc;
        private Label LblBlockSize;
        private Label label1;
        private HScrollBar BlockSize;
        private Button CmdOpen;

        /// <summary>
        /// Application.DoEvents inside a run can deliver more scroll events; this flag makes
        /// BlockSize_Scroll skip the blur for them.
        /// </summary>
        private bool Busy;

        /// <summary>
        /// The native routines take a pointer to the first locked pixel row, the width and height
        /// in pixels, and the stride in bytes; the blurs also take a radius.
        /// </summary>
        [DllImport("GuassBlur.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern unsafe void GuassBlurGray(byte* Scan0, int Width, int Height, int Stride, float Radius);

        [DllImport("GuassBlur.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern unsafe void GuassBlurRGB(byte* Scan0, int Width, int Height, int Stride, float Radius);

        [DllImport("GuassBlur.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern unsafe void Invert(byte* Scan0, int Width, int Height, int Stride);

        [DllImport("GuassBlur.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int ProcessCount();

        /// <summary>
        /// RtlMoveMemory copies Length bytes from src to Dest.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory", SetLastError = true)]
        private static extern unsafe void CopyMemory(byte* Dest, byte* src, int Length);

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmTest));
            this.PicDest = new PictureBox();
            this.PicSrc = new PictureBox();
            this.LblBlockSize = new Label();
            this.label1 = new Label();
            this.BlockSize = new HScrollBar();
            this.CmdOpen = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.PicDest)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.PicSrc)).BeginInit();
            this.SuspendLayout();
            this.PicDest.Image = global::GuassBlurTest.Properties.Resources._49;
            this.PicDest.Location = new Point(591, 55);
            this.PicDest.Name = "PicDest";
            this.PicDest.Size = new Size(550, 550);
            this.PicDest.SizeMode = PictureBoxSizeMode.Zoom;
            this.PicDest.TabIndex = 65;
            this.PicDest.TabStop = false;
            this.PicSrc.Image = global::GuassBlurTest.Properties.Resources._49;
            this.PicSrc.Location = new Point(12, 55);
            this.PicSrc.Name = "PicSrc";
            this.PicSrc.Size = new Size(550, 550);
            this.PicSrc.SizeMode = PictureBoxSizeMode.Zoom;
            this.PicSrc.TabIndex = 64;
            this.PicSrc.TabStop = false;
            this.LblBlockSize.AutoSize = true;
            this.LblBlockSize.Location = new Point(533, 18);
            this.LblBlockSize.Name = "LblBlockSize";
            this.LblBlockSize.Size = new Size(17, 12);
            this.LblBlockSize.TabIndex = 60;
            this.LblBlockSize.Text = "15";
            this.label1.AutoSize = true;
            this.label1.Location = new Point(136, 18);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0, 12);
            this.label1.TabIndex = 59;
            this.BlockSize.LargeChange = 1;
            this.BlockSize.Location = new Point(168, 18);
            this.BlockSize.Maximum = 127;
            this.BlockSize.Minimum = 1;
            this.BlockSize.Name = "BlockSize";
            this.BlockSize.Size = new Size(350, 17);
            this.BlockSize.TabIndex = 58;
            this.BlockSize.Value = 15;
            this.BlockSize.Scroll += new ScrollEventHandler(this.BlockSize_Scroll);
            this.CmdOpen.Location = new Point(10, 10);
            this.CmdOpen.Name = "CmdOpen";
            this.CmdOpen.Size = new Size(103, 29);
            this.CmdOpen.TabIndex = 57;
            this.CmdOpen.Text = "打开图像";
            this.CmdOpen.UseVisualStyleBackColor = true;
            this.CmdOpen.Click += new EventHandler(this.CmdOpen_Click);
            base.AutoScaleDimensions = new SizeF(6f, 12f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(1159, 618);
            base.Controls.Add(this.PicDest);
            base.Controls.Add(this.PicSrc);
            base.Controls.Add(this.LblBlockSize);
            base.Controls.Add(this.label1);
            base.Controls.Add(this.BlockSize);
            base.Controls.Add(this.CmdOpen);
            base.Icon = (Icon)resources.GetObject("$this.Icon");
            base.MaximizeBox = false;
            base.Name = "FrmTest";
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "高斯模糊测试";
            base.Load += new EventHandler(this.FrmTest_Load);
            ((System.ComponentModel.ISupportInitialize)(this.PicDest)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.PicSrc)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public FrmTest()
        {
            InitializeComponent();
        }

        private unsafe void ShowGuassBlurResult()
        {
            Busy = true;

            Bitmap SrcBmp = (Bitmap)PicSrc.Image;
            Bitmap DestBmp = (Bitmap)PicDest.Image;
            // Both bitmaps are locked in their own pixel format, so the native code sees the
            // stored bytes unchanged.
            BitmapData src = SrcBmp.LockBits(new Rectangle(0, 0, SrcBmp.Width, SrcBmp.Height), ImageLockMode.ReadWrite, SrcBmp.PixelFormat);

            BitmapData dest = DestBmp.LockBits(new Rectangle(0, 0, DestBmp.Width, DestBmp.Height), ImageLockMode.ReadWrite, DestBmp.PixelFormat);

            // The copy is sized by the source's stride and height, so the destination must have
            // the same layout; CmdOpen loads the same file into both boxes.
            CopyMemory((byte*)dest.Scan0.ToPointer(), (byte*)src.Scan0.ToPointer(), src.Stride * src.Height);
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Only 8-bit indexed pictures take the gray path; every other format goes to the RGB
            // blur.
            if (SrcBmp.PixelFormat == PixelFormat.Format8bppIndexed)
            {
                // The radius is the scroll bar value, 1 to 127, passed as a float; at start it is
                // 15.
                GuassBlurGray((byte*)dest.Scan0.ToPointer(), src.Width, src.Height, src.Stride, BlockSize.Value);

            }
            else
            {
                GuassBlurRGB((byte*)dest.Scan0.ToPointer(), src.Width, src.Height, src.Stride, BlockSize.Value);
            }

            sw.Stop();
            // Only the native blur is timed, not the copy or the repaint.
            this.Text = sw.ElapsedMilliseconds.ToString();

            SrcBmp.UnlockBits(src);
            DestBmp.UnlockBits(dest);

            // Invalidate and DoEvents repaint the result at once, so it updates while the scroll
            // bar is still being dragged.
            PicDest.Invalidate();
            Application.DoEvents();

            Busy = false;

        }

        private void BlockSize_Scroll(object sender, ScrollEventArgs e)
        {
            LblBlockSize.Text = BlockSize.Value.ToString();
            if (!Busy)
            {
                ShowGuassBlurResult();
            }

        }

        private void CmdOpen_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.RestoreDirectory = true;
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    // The file is loaded before the old images are disposed, so one that is no
                    // picture is reported and leaves them in place. Each box gets its own load of
                    // the file, so blurring the destination never changes the source bitmap.
                    Image Src, Dest;
                    try { Src = LoadImage(ofd.FileName); Dest = LoadImage(ofd.FileName); }
                    catch (OutOfMemoryException) { MessageBox.Show(this, "无法打开图像：" + ofd.FileName); return; }
                    PicSrc.Image.Dispose();
                    PicDest.Image.Dispose();
                    PicSrc.Image = Src;
                    PicDest.Image = Dest;
                    ShowGuassBlurResult();
                }
            }
        }

        // 1- and 4-bit pictures pack several pixels in a byte, which neither blur reads: they are
        // copied to 32 bits a pixel.
        private static Image LoadImage(string FileName)
        {
            Image Img = Image.FromFile(FileName);
            // For example, an 8-bit or 24-bit picture is returned as loaded, while a 4-bit one is
            // redrawn into a new Bitmap.
            if (Image.GetPixelFormatSize(Img.PixelFormat) >= 8) { return Img; }
            // The using block disposes the loaded image once the copy has been made.
            using (Img) { return new Bitmap(Img); }
        }

        private void FrmTest_Load(object sender, EventArgs e)
        {
            // Blurs the built-in picture so that both boxes differ from the start.
            ShowGuassBlurResult();
        }

    }
}
