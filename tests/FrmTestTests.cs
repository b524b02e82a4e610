/*
 * Drives FrmTest through reflection: it reads the form's private picture boxes, scroll bar and
 * label, and calls its private event handlers directly. It then compares the raw pixel bytes of
 * the images. Edge builds 64x8 two-tone pictures with a hard edge between columns 31 and 32, where
 * blurring should produce in-between values. Blur loads such a picture into both boxes, scrolls to
 * a radius and returns the right box's bytes. Open answers the modal file dialog from a timer that
 * ticks inside the dialog's own message loop. Each test shows a fresh form and disposes it when
 * done.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace GuassBlurTest.Tests
{
    public class FrmTestTests
    {
        private static T Field<T>(FrmTest Frm, string Name)
        {
            // Only non-public instance fields are searched, so a renamed field makes GetField
            // return null and GetValue throw.
            return (T)typeof(FrmTest).GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Frm);
        }

        private static void Call(FrmTest Frm, string Name, params object[] Args)
        {
            // Reflection wraps any exception the handler throws in a TargetInvocationException.
            typeof(FrmTest).GetMethod(Name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Frm, Args);
        }

        // A 64x8 picture: the pixel bytes Left on its left half, Right on its right half.
        private static Bitmap Edge(PixelFormat Format, byte[] Left, byte[] Right)
        {
            Bitmap Bmp = new Bitmap(64, 8, Format);
            // Left and Right must both be exactly one pixel's bytes long, because each pixel's
            // offset is row * Stride + column * Left.Length. For example, in 24bpp, column 40 of
            // row 2 starts at 2 * 192 + 120.
            BitmapData Data = Bmp.LockBits(new Rectangle(0, 0, 64, 8), ImageLockMode.WriteOnly, Format);
            for (int I = 0; I < 8 * 64; I++)
            {
                // I / 64 is the row and I % 64 is the column; columns 0 to 31 get Left and columns
                // 32 to 63 get Right.
                Marshal.Copy(I % 64 < 32 ? Left : Right, 0, Data.Scan0 + I / 64 * Data.Stride + I % 64 * Left.Length, Left.Length);
            }
            Bmp.UnlockBits(Data);
            return Bmp;
        }

        private static byte[] Bytes(Image Img)
        {
            Bitmap Bmp = (Bitmap)Img;
            // The bitmap is locked in its own format, so the bytes come out raw, stride padding
            // included; two images match only if their size, format and pixels all match.
            BitmapData Data = Bmp.LockBits(new Rectangle(Point.Empty, Bmp.Size), ImageLockMode.ReadOnly, Bmp.PixelFormat);
            byte[] Bytes = new byte[Data.Stride * Bmp.Height];
            Marshal.Copy(Data.Scan0, Bytes, 0, Bytes.Length);
            Bmp.UnlockBits(Data);
            return Bytes;
        }

        private static FrmTest Show()
        {
            FrmTest Frm = new FrmTest();
            Frm.Show();
            // DoEvents lets Load and any pending messages run before the test reads the form.
            Application.DoEvents();
            return Frm;
        }

        // Puts Src in both boxes and scrolls to Radius; the left box must stay as it was.
        private static byte[] Blur(FrmTest Frm, Func<Bitmap> Src, int Radius)
        {
            PictureBox PicSrc = Field<PictureBox>(Frm, "PicSrc");
            PicSrc.Image = Src();
            Field<PictureBox>(Frm, "PicDest").Image = Src();
            Field<HScrollBar>(Frm, "BlockSize").Value = Radius;
            // Setting Value raises ValueChanged, not Scroll, so the handler is called by hand with
            // a null sender.
            Call(Frm, "BlockSize_Scroll", null, new ScrollEventArgs(ScrollEventType.ThumbPosition, Radius));
            Assert.Equal(Radius.ToString(), Field<Label>(Frm, "LblBlockSize").Text);
            Assert.True(long.TryParse(Frm.Text, out _), Frm.Text);
            // Src is called again to get a fresh reference picture to compare the left box
            // against.
            Assert.Equal(Bytes(Src()), Bytes(PicSrc.Image));
            return Bytes(Field<PictureBox>(Frm, "PicDest").Image);
        }

        private static Bitmap BlackWhite()
        {
            // In 24bpp each pixel is three bytes in blue, green, red order, so every channel goes
            // from 0 to 255 across the edge.
            return Edge(PixelFormat.Format24bppRgb, new byte[] { 0, 0, 0 }, new byte[] { 255, 255, 255 });
        }

        [Fact]
        public void StartBlursThePictureOnLoad()
        {
            Exception Thrown = null;
            System.Threading.ThreadExceptionEventHandler Handler = (s, e) => Thrown = e.Exception;
            // Subscribing before Show captures an exception thrown during Load instead of letting
            // it reach the default error dialog.
            Application.ThreadException += Handler;
            using (FrmTest Frm = Show())
            {
                Application.ThreadException -= Handler;
                Assert.Null(Thrown);
                Assert.True(long.TryParse(Frm.Text, out _), Frm.Text);
                Assert.Equal("15", Field<Label>(Frm, "LblBlockSize").Text);
            }
        }

        [Fact]
        public void RadiusScrollBlursTheRightPictureAfresh()
        {
            using (FrmTest Frm = Show())
            {
                byte[] Small = Blur(Frm, BlackWhite, 2);
                byte[] Large = Blur(Frm, BlackWhite, 8);
                // Bytes 93 and 96 are the blue bytes of the last black pixel and the first white
                // pixel in row 0.
                Assert.InRange(Small[31 * 3], 1, 254);
                Assert.InRange(Small[32 * 3], 1, 254);
                // Pixel 24 is eight columns left of the edge, so radius 8 should pull more white
                // into it than radius 2 does.
                Assert.True(Large[24 * 3] > Small[24 * 3]);
            }
        }

        // Clicks 打开图像; a timer types each of Names in turn into the dialog's File name box and
        // clicks Open, then closes the dialog or message box that is still there.
        private static void Open(FrmTest Frm, params string[] Names)
        {
            int Next = 0;
            Timer Answer = new Timer { Interval = 200 };
            Answer.Tick += (s, e) =>
            {
                // The last open form is the topmost dialog or message box; while only Frm is open,
                // the tick does nothing and waits.
                Form Dialog = Application.OpenForms[Application.OpenForms.Count - 1];
                if (Dialog == Frm) { return; }
                if (Next < Names.Length)
                {
                    // The file name box is the editable combo box whose exact type is ComboBox;
                    // typing a folder and then clicking Open moves into that folder.
                    Dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = Names[Next++];
                    ((Button)Dialog.AcceptButton).PerformClick();
                }
                else
                {
                    // Stopping first keeps later ticks away from the closing window; with no names
                    // left, this closes an open dialog or message box.
                    Answer.Stop();
                    Dialog.Close();
                }
            };
            Answer.Start();
            // The call blocks inside the modal dialog, and the timer keeps ticking there; finally
            // disposes the timer even if the handler throws.
            try { Call(Frm, "CmdOpen_Click", null, EventArgs.Empty); }
            finally { Answer.Dispose(); }
        }

        [Fact]
        public void OpenImageLoadsBothBoxesAndBlurs()
        {
            // A fixed temporary folder is used, so its files are overwritten on each run.
            string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GuassBlurTest")).FullName;
            BlackWhite().Save(Path.Combine(Folder, "open.png"), ImageFormat.Png);
            // A 1-bit picture, 8 bytes a row: black on its left half, white on its right half.
            Bitmap Bits = new Bitmap(64, 8, PixelFormat.Format1bppIndexed);
            BitmapData Data = Bits.LockBits(new Rectangle(0, 0, 64, 8), ImageLockMode.WriteOnly, Bits.PixelFormat);
            // The 64 bytes fill 8 rows of 8 bytes each; in every row, bytes 0 to 3 are 0 and bytes
            // 4 to 7 are 255, which clears columns 0 to 31 and sets columns 32 to 63.
            Marshal.Copy(Enumerable.Range(0, 64).Select(I => (byte)(I % 8 < 4 ? 0 : 255)).ToArray(), 0, Data.Scan0, 64);
            Bits.UnlockBits(Data);
            Bits.Save(Path.Combine(Folder, "bits.bmp"), ImageFormat.Bmp);
            File.WriteAllText(Path.Combine(Folder, "bad.png"), "no picture");
            using (FrmTest Frm = Show())
            {
                PictureBox PicSrc = Field<PictureBox>(Frm, "PicSrc");
                PictureBox PicDest = Field<PictureBox>(Frm, "PicDest");
                Image OldSrc = PicSrc.Image, OldDest = PicDest.Image;
                // Opening with no names cancels the dialog, which must leave the exact same Image
                // objects in both boxes.
                Open(Frm);
                Assert.Same(OldSrc, PicSrc.Image);
                Assert.Same(OldDest, PicDest.Image);

                // As a user does: into the picture's folder first, then its name.
                Open(Frm, Folder, "open.png");
                // Column 31 is the last black column, so the left box stays unblurred while the
                // right box blurs it.
                Assert.Equal(0, ((Bitmap)PicSrc.Image).GetPixel(31, 0).R);
                Assert.InRange(((Bitmap)PicDest.Image).GetPixel(31, 0).R, 1, 254);

                // A 1-bit picture blurs as well; a file that is no picture leaves both boxes as
                // they were, still blurring.
                Open(Frm, Folder, "bits.bmp");
                Assert.InRange(((Bitmap)PicDest.Image).GetPixel(31, 0).R, 1, 254);
                Open(Frm, Folder, "bad.png");
                // Scrolling after the failed open shows the form still blurs whatever picture it
                // already held.
                Call(Frm, "BlockSize_Scroll", null, new ScrollEventArgs(ScrollEventType.ThumbPosition, 15));
                Assert.InRange(((Bitmap)PicDest.Image).GetPixel(31, 0).R, 1, 254);
            }
        }

        [Fact]
        public void BlurKeepsChannelsApartAndFlatPicturesFlat()
        {
            using (FrmTest Frm = Show())
            {
                // 8bpp indexed goes the gray way, one byte a pixel.
                byte[] Gray = Blur(Frm, () => Edge(PixelFormat.Format8bppIndexed, new byte[] { 0 }, new byte[] { 255 }), 3);
                // With one byte a pixel and a stride of 64, bytes 0 and 63 are the outermost
                // columns of row 0.
                Assert.Equal(new byte[] { 0, 255 }, new[] { Gray[0], Gray[63] });
                Assert.InRange(Gray[31], 1, 254);

                // Pure red on black gains no green or blue, and opaque alpha stays opaque.
                byte[] Rgb = Blur(Frm, () => Edge(PixelFormat.Format24bppRgb, new byte[] { 0, 0, 0 }, new byte[] { 0, 0, 255 }), 5);
                byte[] Argb = Blur(Frm, () => Edge(PixelFormat.Format32bppArgb, new byte[] { 0, 0, 0, 255 }, new byte[] { 0, 0, 255, 255 }), 5);
                for (int X = 0; X < 64; X++)
                {
                    // Red sits in byte 2, so bytes 0 and 1 must stay 0 in both formats, and byte 3
                    // of each 32bpp pixel, its alpha, must stay 255.
                    Assert.Equal(new byte[] { 0, 0, 0, 0, 255 }, new[] { Rgb[X * 3], Rgb[X * 3 + 1], Argb[X * 4], Argb[X * 4 + 1], Argb[X * 4 + 3] });
                }
                Assert.InRange(Rgb[31 * 3 + 2], 1, 254);
                Assert.InRange(Argb[31 * 4 + 2], 1, 254);

                // A flat picture stays flat up to its borders, at the largest radius.
                byte[] Color = { 10, 100, 200 };
                byte[] Flat = Blur(Frm, () => Edge(PixelFormat.Format24bppRgb, Color, Color), 127);
                // The row is 192 bytes with no padding, and 192 is divisible by 3, so I % 3 always
                // names the channel of byte I.
                Assert.All(Enumerable.Range(0, Flat.Length), I => Assert.Equal(Color[I % 3], Flat[I]));
            }
        }
    }
}
