/*
 * Shows a drive's disk usage as a size-sorted list and as a squarified treemap bitmap, and lets
 * the user drill into folders and send entries to the recycle bin. A drive button either loads a
 * cached tree from DiskAnalyzerService or starts Scan, and both paths set _root and _current and
 * then call Render. Render rebuilds the rows and calls RenderTreemap, which lays out rectangles
 * with Squarify and CollectLeaves and stores them in _topRects and _hitRects for the mouse
 * handlers. A generation counter and a cancellation source let a newer scan or a cache load
 * supersede a scan still in flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LansaNex.Services;

namespace LansaNex.Views
{
    public partial class DiskAnalyzerView : UserControl, IRefreshable
    {
        /// <summary>
        /// Top of the tree currently loaded, used by Rescan_Click to find the path to scan again.
        /// </summary>
        private DiskNode _root;
        /// <summary>
        /// Folder being displayed; every navigation step changes this and then calls Render.
        /// </summary>
        private DiskNode _current;
        /// <summary>
        /// Cancellation source of the latest scan; each new scan cancels the previous one before
        /// replacing it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Generation number, bumped by every scan start and every cache load, so a scan whose
        /// captured number no longer matches knows it was superseded.
        /// </summary>
        private int _gen;
        /// <summary>
        /// True while a scan runs; folder clicks in the list and treemap are ignored then, and the
        /// memory line shows the scanning note.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set before the buttons are built, so Refresh builds the drive list once per view
        /// instance.
        /// </summary>
        private bool _drivesBuilt;

        public DiskAnalyzerView()
        {
            InitializeComponent();
            // The bitmap has a fixed pixel size, so it is redrawn whenever the box changes size.
            TreemapBox.SizeChanged += (_, __) => RenderTreemap();
            // The memory readout is refreshed every second for as long as the view exists.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            t.Tick += (_, __) => UpdateRam();
            t.Start();
            UpdateRam();
        }

        private void UpdateRam()
        {
            try
            {
                // Working set of this process, formatted by the service; any failure reading it
                // just leaves the previous text.
                RamText.Text = "🧠 Mémoire utilisée par Valvovel : " + DiskAnalyzerService.FormatSize(Process.GetCurrentProcess().WorkingSet64)
                    + (_busy ? "   ·   analyse en cours…" : "");
            }
            catch { }
        }

        public void Refresh()
        {
            // Later refreshes keep the existing buttons, so cache dates shown on them are not
            // updated.
            if (!_drivesBuilt) BuildDrives();
        }

        // ---------------- Sélection d'un lecteur ----------------

        private void BuildDrives()
        {
            _drivesBuilt = true;
            DrivePanel.Children.Clear();
            foreach (var di in DiskAnalyzerService.Drives())
            {
                long total = 0, used = 0;
                // A drive whose size cannot be read, such as one that is not ready, still gets a
                // button showing zero sizes.
                try { total = di.TotalSize; used = di.TotalSize - di.TotalFreeSpace; } catch { }
                // A cache date, when present, is appended to the label so the user knows the drive
                // opens instantly.
                var cacheDate = DiskAnalyzerService.CacheDate(di.RootDirectory.FullName);
                var b = new Button
                {
                    Style = (Style)FindResource("GhostButton"),
                    Height = 46,
                    Margin = new Thickness(0, 0, 10, 10),
                    Tag = di.RootDirectory.FullName,
                    Content = "💽  " + di.Name + "   " + DiskAnalyzerService.FormatSize(used) + " / " + DiskAnalyzerService.FormatSize(total)
                              + (cacheDate.HasValue ? "    📅 " + cacheDate.Value.ToString("dd/MM HH:mm") : "")
                };
                // The root path travels in Tag, so the handler does not capture the loop variable.
                b.Click += (s, e) => OpenDrive((string)((Button)s).Tag);
                DrivePanel.Children.Add(b);
            }
            StatusText.Text = DrivePanel.Children.Count == 0
                ? "Aucun lecteur détecté."
                : "Choisissez un lecteur. S'il a déjà été analysé, il se charge instantanément depuis le cache.";
        }

        private void OpenDrive(string root)
        {
            // A cache hit requires both a true result and a non-null tree; otherwise a full scan
            // starts.
            if (DiskAnalyzerService.TryLoadTree(root, out var cached, out var date) && cached != null)
            {
                // A scan still running is cancelled and superseded, so it no longer touches the view.
                try { _cts?.Cancel(); } catch { }
                // Bumping the generation makes the cancelled scan return at its generation check
                // instead of overwriting this tree.
                _gen++; _busy = false;
                Prog.Visibility = Visibility.Collapsed; CancelBtn.Visibility = Visibility.Collapsed;
                _root = cached; _current = cached;
                RescanBtn.Visibility = Visibility.Visible;
                ScanDateText.Text = "📅 Dernière analyse : " + date.ToString("dd/MM/yyyy 'à' HH:mm")
                                    + "  ·  chargée instantanément. Clique « Relancer l'analyse » pour rafraîchir.";
                Render();
            }
            else
            {
                Scan(root);
            }
        }

        // ---------------- Scan complet (mémoire) ----------------

        private async void Scan(string rootPath)
        {
            // The previous scan is cancelled first so it stops work; its results are discarded
            // later by the generation check.
            var cts = _cts; if (cts != null) { try { cts.Cancel(); } catch { } }
            // The captured generation is what this scan compares against after each await.
            int myGen = ++_gen;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _busy = true;

            PathText.Text = rootPath;
            ListPanel.Children.Clear();
            TreemapBox.Background = (Brush)FindResource("SurfaceBrush");
            TreemapCard.Visibility = Visibility.Collapsed;
            Prog.Visibility = Visibility.Visible;
            CancelBtn.Visibility = Visibility.Visible;
            RescanBtn.Visibility = Visibility.Collapsed;
            StatusText.Text = "Analyse du disque en cours (une seule fois)…";

            // Progress callbacks run on the UI thread; those from a superseded scan are dropped by
            // the generation check.
            var progress = new Progress<string>(p => { if (myGen == _gen) StatusText.Text = "Analyse…  " + p; });
            DiskNode root = await DiskAnalyzerService.ScanTreeAsync(rootPath, progress, ct);
            if (myGen != _gen) return; // un scan plus récent a pris le relais
            Prog.Visibility = Visibility.Collapsed;
            CancelBtn.Visibility = Visibility.Collapsed;
            _busy = false;

            // A cancelled scan shows only a status message and keeps the previously displayed tree
            // and rescan button state.
            if (ct.IsCancellationRequested) { StatusText.Text = "Analyse annulée."; return; }

            _root = root; _current = root;
            RescanBtn.Visibility = Visibility.Visible;
            Render();

            // Saving runs off the UI thread so a large tree does not freeze the view while it is
            // written.
            await Task.Run(() => DiskAnalyzerService.SaveTree(root));          // persistance
            ScanDateText.Text = "📅 Analyse enregistrée le " + DateTime.Now.ToString("dd/MM/yyyy 'à' HH:mm")
                                + ". La prochaine fois, elle se chargera instantanément.";
            // The last argument is the size in GiB to one decimal: 256,000,000,000 bytes gives
            // 238.4.
            CloudService.LogHistoryAsync("disk", "Analyse du disque " + root.Name,
                                         DiskAnalyzerService.FormatSize(root.Size) + " analysés", Math.Round(root.Size / 1024.0 / 1024 / 1024, 1));
        }

        /// <summary>
        /// Rescanning always restarts from the loaded root, not from the folder currently shown.
        /// </summary>
        private void Rescan_Click(object sender, RoutedEventArgs e) { if (_root != null) Scan(_root.FullPath); }
        /// <summary>
        /// Cancellation is cooperative; Scan itself resets the progress controls once the service
        /// call returns.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { try { _cts?.Cancel(); } catch { } }

        private void Up_Click(object sender, RoutedEventArgs e)
        {
            // Climbing stops at the root, whose Parent is null.
            if (_current?.Parent != null) { _current = _current.Parent; Render(); }
        }

        // ---------------- Rendu (liste + Treemap mémorisé) ----------------

        private void Render()
        {
            if (_current == null) return;
            PathText.Text = _current.FullPath;
            UpBtn.IsEnabled = _current.Parent != null;

            // Children are sorted largest first, and a folder without a children list is treated
            // as empty.
            var kids = (_current.Children ?? new System.Collections.Generic.List<DiskNode>()).OrderByDescending(c => c.Size).ToList();
            StatusText.Text = kids.Count + " élément(s) · " + DiskAnalyzerService.FormatSize(_current.Size) + " dans « " + _current.Name + " »";

            ListPanel.Children.Clear();
            if (kids.Count == 0)
            {
                ListPanel.Children.Add(Caption("Dossier vide."));
            }
            else
            {
                // The largest child sets the 100% bar width; starting at 1 avoids dividing by zero
                // when all sizes are zero.
                long max = 1; foreach (var k in kids) if (k.Size > max) max = k.Size;
                int shown = 0;
                foreach (var en in kids)
                {
                    ListPanel.Children.Add(Row(en, max));
                    // At most 400 rows are created, which matches the 400-item cap in Squarify,
                    // followed by a note.
                    if (++shown >= 400) { ListPanel.Children.Add(Caption("… seuls les 400 plus gros éléments sont listés.")); break; }
                }
            }

            // The treemap card is hidden for empty folders, and RenderTreemap then clears the box.
            TreemapCard.Visibility = kids.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            RenderTreemap();
        }

        private Border Row(DiskNode en, long max)
        {
            // Bar width relative to the largest sibling, never below 1.2% so tiny entries stay
            // visible: 2.5 GB against a 10 GB maximum gives 0.25.
            double frac = max > 0 ? Math.Max(0.012, (double)en.Size / max) : 0.012;
            var grid = new Grid();
            // The two star columns split the row in proportion frac to 1 - frac, so the bar fills
            // exactly that share.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(frac, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - frac, GridUnitType.Star) });

            var barColor = en.IsFolder ? Color.FromRgb(124, 93, 250) : Color.FromRgb(34, 197, 94);
            var barBrush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            // The bar fades from alpha 92 to alpha 20 from left to right, folders in purple and
            // files in green.
            barBrush.GradientStops.Add(new GradientStop(Color.FromArgb(92, barColor.R, barColor.G, barColor.B), 0));
            barBrush.GradientStops.Add(new GradientStop(Color.FromArgb(20, barColor.R, barColor.G, barColor.B), 1));
            var bar = new Border
            {
                Background = barBrush,
                CornerRadius = new CornerRadius(8)
            };
            Grid.SetColumn(bar, 0);
            grid.Children.Add(bar);

            var name = new TextBlock
            {
                Text = (en.IsFolder ? "📁  " : "📄  ") + en.Name,
                Foreground = (Brush)FindResource("TextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 8, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = en.IsFolder ? FontWeights.SemiBold : FontWeights.Normal
            };
            // Name text is layered over the bar in the same grid cell, so the bar acts as a
            // background gauge.
            var barWrap = new Grid();
            barWrap.Children.Add(grid);
            barWrap.Children.Add(name);

            var rightGrid = new Grid();
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A fixed 96-pixel size column keeps the size labels aligned from row to row.
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            rightGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(barWrap, 0);

            var size = new TextBlock
            {
                Text = DiskAnalyzerService.FormatSize(en.Size),
                Foreground = (Brush)FindResource("TextMutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(8, 0, 12, 0),
                FontWeight = FontWeights.SemiBold
            };
            Grid.SetColumn(size, 1);

            var del = new Button
            {
                Style = (Style)FindResource("GhostButton"),
                Height = 30,
                Content = "Supprimer",
                Tag = en,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The node travels in Tag and is read back when the button is clicked.
            del.Click += async (s, e) => await DeleteEntry((DiskNode)((Button)s).Tag);
            Grid.SetColumn(del, 2);

            rightGrid.Children.Add(barWrap);
            rightGrid.Children.Add(size);
            rightGrid.Children.Add(del);

            var border = new Border
            {
                Style = (Style)FindResource("Card"),
                Padding = new Thickness(10, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Child = rightGrid
            };
            if (en.IsFolder)
            {
                border.Cursor = System.Windows.Input.Cursors.Hand;
                // The lambda captures this row's node, so clicking the card opens that folder
                // unless a scan is running.
                border.MouseLeftButtonUp += (s, e) => { if (!_busy) { _current = en; Render(); } };
            }
            return border;
        }

        // ---------------- Treemap : rendu bitmap "dessin à plat" comme WinDirStat ----------------

        private void RenderTreemap()
        {
            // With nothing to draw, the plain surface brush replaces any previous bitmap.
            if (_current?.Children == null || _current.Children.Count == 0)
            {
                TreemapBox.Background = (Brush)FindResource("SurfaceBrush");
                return;
            }
            double W = TreemapBox.ActualWidth, H = TreemapBox.ActualHeight;
            if (W < 10 || H < 10) return;          // sera re-rendu au prochain SizeChanged
            // Bitmap size in whole pixels, at least 1 in each direction.
            int pw = Math.Max(1, (int)Math.Round(W)), ph = Math.Max(1, (int)Math.Round(H));

            // Top-level rectangles are kept for click handling and label drawing; leaf rectangles
            // are kept for tooltips.
            _topRects = Squarify(_current.Children, W, H);
            _hitRects = new List<KeyValuePair<Rect, DiskNode>>();
            // At most 40000 leaf rectangles are collected per render, however deep the tree is.
            int budget = 40000;
            foreach (var kv in _topRects) CollectLeaves(kv.Key, kv.Value, _hitRects, ref budget);

            double dpi = 1;
            // The scale factor is only used for text measurement; if it cannot be read, 1 is
            // assumed.
            try { dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip; } catch { }
            var typeface = new Typeface("Segoe UI");
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(13, 10, 22)), null, new Rect(0, 0, W, H));
                // Freezing the pen and brushes makes them read-only, which lets WPF share them
                // during rendering.
                var leafPen = new Pen(new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)), 0.4); leafPen.Freeze();

                foreach (var kv in _hitRects)
                {
                    // Leaves smaller than one pixel are not drawn, and only leaves larger than 3
                    // pixels get an outline.
                    var r = kv.Key; if (r.Width < 1 || r.Height < 1) continue;
                    dc.DrawRectangle(Cushion(ColorFor(kv.Value)), r.Width > 3 && r.Height > 3 ? leafPen : null, r);
                }

                // Étiquettes des dossiers de premier niveau (comme WinDirStat)
                var labelBg = new SolidColorBrush(Color.FromArgb(155, 0, 0, 0)); labelBg.Freeze();
                foreach (var kv in _topRects)
                {
                    var n = kv.Key; var r = kv.Value;
                    // Labels go only on top-level rectangles at least 64 by 24 pixels, trimmed to
                    // one line with an ellipsis.
                    if (r.Width < 64 || r.Height < 24) continue;
                    var ft = new FormattedText(n.Name ?? "", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                               typeface, 12, Brushes.White, dpi) { MaxTextWidth = Math.Max(10, r.Width - 12), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
                    dc.DrawRoundedRectangle(labelBg, null, new Rect(r.X + 3, r.Y + 3, Math.Min(ft.Width + 10, r.Width - 6), 18), 3, 3);
                    dc.DrawText(ft, new Point(r.X + 7, r.Y + 4));
                }
            }
            // The drawing is rendered at 96 DPI into a bitmap the size of the box in
            // device-independent units, then stretched to fill it.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            TreemapBox.Background = new ImageBrush(rtb) { Stretch = Stretch.Fill };
        }

        /// <summary>
        /// Top-level layout from the last render, keyed by node; Treemap_Click tests the mouse
        /// against these.
        /// </summary>
        private System.Collections.Generic.List<KeyValuePair<DiskNode, Rect>> _topRects = new System.Collections.Generic.List<KeyValuePair<DiskNode, Rect>>();
        /// <summary>
        /// Leaf layout from the last render, keyed by rectangle; Treemap_Move searches it in order
        /// for the tooltip.
        /// </summary>
        private System.Collections.Generic.List<KeyValuePair<Rect, DiskNode>> _hitRects = new System.Collections.Generic.List<KeyValuePair<Rect, DiskNode>>();
        /// <summary>
        /// One radial brush per distinct base colour, so every leaf of a file type shares the same
        /// frozen brush.
        /// </summary>
        private readonly Dictionary<Color, Brush> _cushionCache = new Dictionary<Color, Brush>();

        /// <summary>
        /// Recursively lays out each folder inside its own rectangle and collects the rectangles
        /// that are not subdivided further.
        /// </summary>
        private void CollectLeaves(DiskNode node, Rect rect, List<KeyValuePair<Rect, DiskNode>> leaves, ref int budget)
        {
            // Once the budget is used up, or the rectangle is under one pixel, nothing is added.
            if (budget <= 0 || rect.Width < 1 || rect.Height < 1) return;
            // A node becomes a leaf when it is a file, an empty folder, narrower than 4 pixels, or
            // when only one budget unit is left.
            if (!node.IsFolder || node.Children == null || node.Children.Count == 0 || Math.Min(rect.Width, rect.Height) < 4 || budget <= 1)
            {
                leaves.Add(new KeyValuePair<Rect, DiskNode>(rect, node));
                budget--;
                return;
            }
            foreach (var c in Squarify(node.Children, rect.Width, rect.Height))
            {
                // Squarify returns positions relative to the origin, so they are shifted by this
                // rectangle's corner.
                var r = new Rect(rect.X + c.Value.X, rect.Y + c.Value.Y, c.Value.Width, c.Value.Height);
                CollectLeaves(c.Key, r, leaves, ref budget);
                if (budget <= 0) break;
            }
        }

        // Clic dans la Treemap : zoomer / ouvrir le dossier cliqué
        private void Treemap_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicks do nothing while scanning, like row clicks.
            if (_busy || _current == null) return;
            var p = e.GetPosition(TreemapBox);
            foreach (var kv in _topRects)
            {
                // Only top-level rectangles are hit-tested, so a click opens the child of the
                // current folder under the mouse, not a deeper folder.
                if (kv.Value.Contains(p))
                {
                    if (kv.Key.IsFolder) { _current = kv.Key; Render(); }
                    else StatusText.Text = "📄 " + kv.Key.FullPath + "  —  " + DiskAnalyzerService.FormatSize(kv.Key.Size);
                    return;
                }
            }
        }

        // Info-bulle au survol (chemin + taille)
        private void Treemap_Move(object sender, MouseEventArgs e)
        {
            var p = e.GetPosition(TreemapBox);
            // Leaves are searched in layout order and the first containing the point wins.
            for (int i = 0; i < _hitRects.Count; i++)
            {
                var kv = _hitRects[i];
                if (kv.Value == null || !kv.Key.Contains(p)) continue;
                var n = kv.Value;
                TipText.Text = (n.IsFolder ? "📁  " : "📄  ") + n.FullPath + "\n" + DiskAnalyzerService.FormatSize(n.Size);
                TipPopup.HorizontalOffset = p.X + 16;
                TipPopup.VerticalOffset = p.Y + 20;
                // The popup is opened only once and then just moved, following the cursor offset
                // by 16 and 20 pixels.
                if (!TipPopup.IsOpen) TipPopup.IsOpen = true;
                return;
            }
            TipPopup.IsOpen = false;
        }
        private void Treemap_Leave(object sender, MouseEventArgs e) { TipPopup.IsOpen = false; }

        // ---------------- Squarified Treemap ----------------

        private List<KeyValuePair<DiskNode, Rect>> Squarify(List<DiskNode> nodes, double width, double height)
        {
            var result = new List<KeyValuePair<DiskNode, Rect>>();
            if (width < 2 || height < 2) return result;
            // Zero-size nodes get no rectangle, and only the 400 largest are laid out, sorted
            // largest first as SquarifyRec requires.
            var valid = nodes.Where(n => n.Size > 0).OrderByDescending(n => n.Size).Take(400).ToList();
            if (valid.Count == 0) return result;
            double total = 0; foreach (var n in valid) total += n.Size;
            if (total <= 0) return result;
            double area = width * height;
            var values = new List<double>(valid.Count);
            // Sizes are converted to areas: in a 100x50 box, sizes 3 and 1 give 3750 and 1250.
            foreach (var n in valid) values.Add(n.Size / total * area);
            SquarifyRec(valid, values, 0, new Rect(0, 0, width, height), result);
            return result;
        }

        private void SquarifyRec(List<DiskNode> items, List<double> values, int start, Rect rect, List<KeyValuePair<DiskNode, Rect>> output)
        {
            // Each pass places one row along the shorter side of the remaining rectangle and
            // shrinks it; the loop stops when items run out or the space drops under a pixel.
            while (start < items.Count && rect.Width >= 1 && rect.Height >= 1)
            {
                double side = Math.Min(rect.Width, rect.Height);
                int end = start;
                double sum = values[start];
                // With items sorted descending, the first item of the row is the largest and the
                // latest added is the smallest, which is what WorstRatio needs.
                double worst = WorstRatio(values[start], values[start], sum, side);
                while (end + 1 < items.Count)
                {
                    double newSum = sum + values[end + 1];
                    double candidate = WorstRatio(values[start], values[end + 1], newSum, side);
                    // An item that makes the worst aspect ratio worse ends the row and starts the
                    // next one.
                    if (candidate > worst) break;
                    sum = newSum;                     // l'élément améliore (ou n'empire pas) le pire ratio
                    worst = candidate;
                    end++;
                }

                // The row's thickness is its total area over the side length; each item then gets
                // area divided by thickness along the side.
                double thickness = sum / side;
                double acc = 0;
                // Width no larger than height means the shorter side is horizontal: items are laid
                // left to right and the rest moves down.
                if (rect.Width <= rect.Height)
                {
                    for (int i = start; i <= end; i++)
                    {
                        double along = thickness > 0 ? values[i] / thickness : 0;
                        output.Add(new KeyValuePair<DiskNode, Rect>(items[i], new Rect(rect.X + acc, rect.Y, Math.Max(0, along), Math.Max(0, thickness))));
                        acc += along;
                    }
                    rect = new Rect(rect.X, rect.Y + thickness, rect.Width, Math.Max(0, rect.Height - thickness));
                }
                else
                {
                    for (int i = start; i <= end; i++)
                    {
                        double along = thickness > 0 ? values[i] / thickness : 0;
                        output.Add(new KeyValuePair<DiskNode, Rect>(items[i], new Rect(rect.X, rect.Y + acc, Math.Max(0, thickness), Math.Max(0, along))));
                        acc += along;
                    }
                    rect = new Rect(rect.X + thickness, rect.Y, Math.Max(0, rect.Width - thickness), rect.Height);
                }
                start = end + 1;
            }
        }

        /// <summary>
        /// Returns the worst aspect ratio in a row with the given largest and smallest areas, total
        /// area and side length; larger means less square.
        /// </summary>
        private static double WorstRatio(double max, double min, double sum, double side)
        {
            // Invalid inputs give the largest possible ratio, so any comparison against them
            // breaks the row.
            if (sum <= 0 || side <= 0 || min <= 0) return double.MaxValue;
            double s2 = sum * sum, w2 = side * side;
            return Math.Max(w2 * max / s2, s2 / (w2 * min));
        }

        /// <summary>Couleur stable par type de fichier ; gris-mauve pour les dossiers.</summary>
        private Color ColorFor(DiskNode n)
        {
            if (n.IsFolder) return Color.FromRgb(96, 90, 116); // dossier : gris-mauve pour bien le repérer
            string ext = "";
            try { ext = System.IO.Path.GetExtension(n.Name).ToLowerInvariant(); } catch { }
            if (string.IsNullOrEmpty(ext)) return Color.FromRgb(120, 120, 132);
            // A deterministic hash of the lowercased extension picks the colour, so every file of
            // one type has the same colour in every render.
            int h = 17; foreach (char c in ext) h = h * 31 + c;
            h = Math.Abs(h);
            // Red and green fall in 55..229 and blue in 65..239, which keeps colours away from
            // black and pure white.
            byte r = (byte)(55 + (h % 175));
            byte g = (byte)(55 + ((h / 7) % 175));
            byte b = (byte)(65 + ((h / 13) % 175));
            return Color.FromRgb(r, g, b);
        }

        /// <summary>Effet « cushion » : dégradé radial mis en cache par couleur de base.</summary>
        private Brush Cushion(Color baseCol)
        {
            // Colours are cached by value, so the number of brushes is bounded by the number of
            // distinct colours.
            if (_cushionCache.TryGetValue(baseCol, out var existing)) return existing;
            var g = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.35, 0.30), Center = new Point(0.5, 0.5), RadiusX = 0.85, RadiusY = 0.85
            };
            // Stops go from a lighter centre near the upper left, through the base colour, to a
            // darker edge.
            g.GradientStops.Add(new GradientStop(Lighten(baseCol, 0.55), 0));
            g.GradientStops.Add(new GradientStop(baseCol, 0.55));
            g.GradientStops.Add(new GradientStop(Darken(baseCol, 0.4), 1));
            g.Freeze();
            _cushionCache[baseCol] = g;
            return g;
        }

        /// <summary>
        /// Moves each channel toward 255 by fraction f: a channel of 100 with f 0.55 becomes 185.
        /// </summary>
        private static Color Lighten(Color c, double f) => Color.FromRgb(
            (byte)Math.Min(255, c.R + (255 - c.R) * f), (byte)Math.Min(255, c.G + (255 - c.G) * f), (byte)Math.Min(255, c.B + (255 - c.B) * f));
        /// <summary>
        /// Scales each channel toward 0: a channel of 100 with f 0.4 becomes 60.
        /// </summary>
        private static Color Darken(Color c, double f) => Color.FromRgb(
            (byte)(c.R * (1 - f)), (byte)(c.G * (1 - f)), (byte)(c.B * (1 - f)));

        private async Task DeleteEntry(DiskNode en)
        {
            // Protected paths are refused before any confirmation is asked.
            if (DiskAnalyzerService.IsProtected(en.FullPath))
            {
                MessageBox.Show("« " + en.Name + " » est un dossier système protégé : suppression interdite pour la sécurité de votre PC.",
                    "Suppression refusée", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string kind = en.IsFolder ? "le dossier" : "le fichier";
            if (MessageBox.Show("Envoyer " + kind + " « " + en.Name + " » à la corbeille ?\n\n" + en.FullPath + "\n(" + DiskAnalyzerService.FormatSize(en.Size) + ")\n\nTu pourras le récupérer depuis la corbeille si besoin.",
                "Supprimer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            // The recycle-bin move runs off the UI thread, and the view is updated only after it
            // reports success.
            bool ok = await Task.Run(() => DiskAnalyzerService.RecycleDelete(en.FullPath));
            // The node is removed from the in-memory tree and the current folder is drawn again,
            // without a new scan.
            if (ok) { DiskAnalyzerService.RemoveNode(en); Render(); }
            else MessageBox.Show("Impossible de supprimer « " + en.Name + " » (élément en cours d'utilisation ou accès refusé).", "Suppression", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private TextBlock Caption(string text)
        {
            // Shared helper for the informational lines shown in the list panel.
            return new TextBlock { Text = text, Style = (Style)FindResource("Caption"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 4, 0, 0) };
        }
    }
}
