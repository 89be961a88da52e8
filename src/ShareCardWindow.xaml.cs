/*
 * Builds a shareable stats card from three value/label pairs, a title, a subtitle and a timestamp.
 * RenderCard draws the Card element into a bitmap at twice its logical size. Save writes that
 * bitmap as a PNG chosen through a save dialog, and Copy places it on the clipboard. Both report
 * success or the exception message in ShareStatus.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LansaNex
{
    public partial class ShareCardWindow : Window
    {
        /// <summary>
        /// The big pair fills Stat1, the small pair Stat2, and the action title and hint fill
        /// Stat3.
        /// </summary>
        public ShareCardWindow(string headline, string subline,
                               string bigValue, string bigLabel, string smallValue, string smallLabel, string actionTitle, string actionHint)
        {
            InitializeComponent();
            CardTitle.Text = headline;
            CardSubtitle.Text = subline;
            Stat1Value.Text = bigValue; Stat1Label.Text = bigLabel;
            Stat2Value.Text = smallValue; Stat2Label.Text = smallLabel;
            Stat3Value.Text = actionTitle; Stat3Label.Text = actionHint;
            // The date is fixed when the window is built, not when the image is rendered.
            CardDate.Text = DateTime.Now.ToString("d MMMM yyyy 'à' HH:mm");
        }

        /// <summary>PNG de la carte (2× pour une image nette).</summary>
        private BitmapSource RenderCard()
        {
            // Forces a layout pass at the card's explicit Width and Height so the render reflects
            // the current content.
            Card.Measure(new Size(Card.Width, Card.Height));
            Card.Arrange(new Rect(new Size(Card.Width, Card.Height)));
            Card.UpdateLayout();
            // 192 DPI is twice 96, so a 400×250 card becomes an 800×500 pixel image that keeps its
            // logical size.
            var rtb = new RenderTargetBitmap((int)(Card.Width * 2), (int)(Card.Height * 2), 192, 192, PixelFormats.Pbgra32);
            rtb.Render(Card);
            rtb.Freeze();
            return rtb;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Failures in the dialog, rendering or writing are shown to the user rather than
            // thrown.
            try
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = "lansanex-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".png",
                    Filter = "Image PNG (*.png)|*.png",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
                };
                // Cancelling leaves the status text unchanged.
                if (dlg.ShowDialog() != true) return;
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(RenderCard()));
                // File.Create replaces an existing file of the same name.
                using (var fs = System.IO.File.Create(dlg.FileName)) encoder.Save(fs);
                ShareStatus.Text = "✓ Image enregistrée : " + System.IO.Path.GetFileName(dlg.FileName);
            }
            catch (Exception ex) { ShareStatus.Text = "Échec de l'enregistrement : " + ex.Message; }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each copy renders the card again.
                Clipboard.SetImage(RenderCard());
                ShareStatus.Text = "✓ Image copiée — collez-la directement dans Discord, X ou un message.";
            }
            catch (Exception ex) { ShareStatus.Text = "Copie impossible : " + ex.Message; }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
