using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DriftSnipInstaller.Tests {
    // Starts the window through Program.Main on a UI thread and drives it once the message
    // loop is idle. Needs a display and stubs/libuser32.so (see README).
    public class SetupWindowTests {
        [Fact]
        public void StartShowsWelcomeWhoseOptionRowsToggleAndEscapeCloses() {
            RunProgram(new string[0], form => {
                Assert.IsType<MagDeckSetupForm>(form);
                Assert.True(IsGold(Pixel(form, 291, 250)), "menu option starts selected");
                Press(form, 400, 250);
                Assert.False(IsGold(Pixel(form, 291, 250)), "a click on the row clears its dot");
                Press(form, 400, 250);
                Assert.True(IsGold(Pixel(form, 291, 250)), "a second click sets it again");
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(form, new object[] { new KeyEventArgs(Keys.Escape) });
            });
        }

        [Fact]
        public void PressOnEmptySurfaceDragsAndLeavesButtonsAnswering() {
            RunProgram(new string[0], form => {
                Pixel(form, 0, 0); // paints once, so the click zones exist
                Press(form, 100, 440);
                Press(form, 500, 410); // Cancel
            });
        }

        [Fact]
        public void PreviewShowsTheRequestedStillFrame() {
            RunProgram(new[] { "--preview", "Installing", "42", "Copying payload..." }, form => {
                // The bar runs from x 286 to 704 at y 236, so 42% fills it to about x 462.
                Assert.True(IsGold(Pixel(form, 450, 236)));
                Assert.False(IsGold(Pixel(form, 475, 236)));
                form.Close(); // Installing ignores Escape and hides the ×
            });
        }

        internal static void RunProgram(string[] args, Action<Form> drive) {
            Exception failure = null;
            var ui = new Thread(() => {
                EventHandler onIdle = null;
                onIdle = (s, e) => {
                    Application.Idle -= onIdle;
                    Form form = Application.OpenForms[0];
                    try { drive(form); } catch (Exception ex) { failure = ex; form.Close(); }
                };
                Application.Idle += onIdle;
                Program.Main(args);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(TimeSpan.FromSeconds(30)), "the window stayed open");
            if (failure != null) throw failure;
        }

        // Paints the form as it stands; painting also rebuilds its click zones.
        static Color Pixel(Form form, int x, int y) {
            using (var bmp = new Bitmap(form.ClientSize.Width, form.ClientSize.Height)) {
                form.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
                return bmp.GetPixel(x, y);
            }
        }

        static void Press(Form form, int x, int y) {
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        static bool IsGold(Color c) {
            return c.R > 180 && c.G > 140 && c.B < 110;
        }
    }
}
