/*
 * Hosts one desktop character as a borderless, transparent, topmost window that never takes focus,
 * with its art, a speech bubble and, for the non-guest only, an age-toggle button. Mouse input on
 * the art becomes a gesture: a press captures the mouse, moving at least 4 units starts a drag
 * that moves the window and reports to the owning app, and the release ends in a drop, a
 * long-press set-down or a poke. Speech and emote deadlines are measured against app.Now, and
 * bubbles only disappear when the app calls UpdateSpeech with the current time.
 */
namespace ComicDesk {
    internal sealed class PetWindow : System.Windows.Window {
        /// <summary>
        /// Win32 extended-style index and bits; they are ORed into the window in SourceInitialized
        /// so clicks don't activate the window and it stays off the Alt+Tab list.
        /// </summary>
        private const int GwlExStyle = -20;
        private const int WsExNoActivate = 0x08000000;
        private const int WsExToolWindow = 0x00000080;

        internal readonly PetArt Art;
        internal readonly bool IsGuest;
        internal string Actor;
        internal System.IntPtr Anchor;
        internal bool Parked;
        internal double PressTime;
        /// <summary>
        /// Starts as an empty string; Emote sets it together with its start and end times, and this
        /// class never reads it back.
        /// </summary>
        internal string Temporary;
        internal double TemporaryUntil;
        internal double TemporaryStart;
        internal double AnchorFraction;
        internal double LastArrival;
        private readonly PetApp app;
        private readonly System.Windows.Controls.Border bubble;
        private readonly System.Windows.Controls.TextBlock words;
        private System.Windows.Controls.Button ageButton;
        private bool down;
        private bool moved;
        /// <summary>
        /// Cursor point at the moment of the press; every drag delta is measured from it.
        /// </summary>
        private System.Windows.Point start;
        /// <summary>
        /// Window top-left at the press, unless the first drag step moves it (see MoveToCursor).
        /// </summary>
        private System.Windows.Point origin;
        /// <summary>
        /// Deadline in app.Now units; UpdateSpeech hides the bubble once time passes it.
        /// </summary>
        private double speechUntil;
        /// <summary>
        /// Last edge passed to SetPageChrome, so repeated calls with the same edge do nothing.
        /// </summary>
        private string pageChrome;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(System.IntPtr h, int index);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(System.IntPtr h, int index, int value);

        /// <summary>
        /// True only after the 4-unit threshold has been crossed and while the button is still
        /// held.
        /// </summary>
        internal bool Dragging { get { return moved && down; } }

        internal bool Pressed { get { return down; } }

        internal bool Speaking { get { return bubble.Visibility == System.Windows.Visibility.Visible; } }

        /// <summary>
        /// Snaps Left to the device-pixel grid and hands the leftover fraction to the art, so
        /// walking stays smooth without blurry sub-pixel window positions. Example at scale 1.25
        /// with x = 100.3: 125.375 rounds to 125, so Left becomes 100.0 and WalkOffsetX becomes
        /// 0.3.
        /// </summary>
        internal void PlaceWalkingX(double x) {
            System.Windows.PresentationSource source = System.Windows.PresentationSource.FromVisual(this);
            // Before the window has a presentation source there is no DPI scale, so x is used as
            // is with no offset.
            if (source == null || source.CompositionTarget == null) {
                Left = x;
                Art.WalkOffsetX = 0;
                return;
            }
            double scale = source.CompositionTarget.TransformToDevice.M11;
            double snapped = System.Math.Round(x * scale) / scale;
            // Leaves Left alone when it already matches, which avoids repeated moves of the native
            // window.
            if (System.Math.Abs(Left - snapped) > 0.001) Left = snapped;
            Art.WalkOffsetX = x - snapped;
        }

        internal PetWindow(PetApp app, System.Windows.Media.ImageSource source, bool guest) {
            Temporary = "";
            AnchorFraction = 0.5;
            this.app = app;
            IsGuest = guest;
            // 231 is the sum of the two grid rows: 55 for the bubble above and 176 for the art.
            Width = 180;
            Height = 231;
            WindowStyle = System.Windows.WindowStyle.None;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            Focusable = false;
            Title = guest ? "围巾男 · 桌边来客" : "桌边来客 · 金发男主";

            System.Windows.Controls.Grid grid = new System.Windows.Controls.Grid();
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(55) });
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(176) });

            Art = new PetArt(source, guest) {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch
            };
            System.Windows.Controls.Grid.SetRow(Art, 1);
            grid.Children.Add(Art);

            words = new System.Windows.Controls.TextBlock {
                FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI"),
                FontSize = 12,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 47, 62)),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The bubble has no row set, so it sits in the 55-unit top row, aligned to its bottom
            // just above the art. It ignores hit testing so it never blocks clicks on the art.
            bubble = new System.Windows.Controls.Border {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(247, 255, 251, 238)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 69, 67)),
                BorderThickness = new System.Windows.Thickness(1.4),
                CornerRadius = new System.Windows.CornerRadius(12, 12, 12, 3),
                Padding = new System.Windows.Thickness(7, 3, 7, 3),
                Margin = new System.Windows.Thickness(3, 1, 3, 1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Child = words,
                Visibility = System.Windows.Visibility.Collapsed,
                IsHitTestVisible = false
            };
            grid.Children.Add(bubble);
            Content = grid;
            // Only the non-guest gets the button; SetAgeButton uses it without a null check, so it
            // must only be called on that window.
            if (!guest) AddAgeButton(grid);

            Art.MouseLeftButtonDown += OnPress;
            Art.MouseMove += OnMove;
            Art.MouseLeftButtonUp += OnRelease;
            // Covers capture lost without a button release. OnRelease clears down before it
            // releases capture, so a normal release never reaches Drop a second time here.
            Art.LostMouseCapture += (s, e) => {
                bool wasDragging = down && moved;
                down = false; moved = false;
                if (wasDragging) app.Drop(this, NativeDesktop.Cursor());
            };
            Art.MouseEnter += (s, e) => app.OnApproach(this);
            Art.MouseRightButtonUp += (s, e) => {
                e.Handled = true;
                app.OpenMenu(this);
            };
            // The native handle exists only from SourceInitialized on, so the style bits can't be
            // applied in the constructor.
            SourceInitialized += (s, e) => {
                System.IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                int style = GetWindowLong(handle, GwlExStyle);
                SetWindowLong(handle, GwlExStyle, style | WsExNoActivate | WsExToolWindow);
            };
        }

        /// <summary>
        /// The button sits hidden over the top-left of the art. Entering the window shows it, and
        /// leaving starts a 420 ms timer that hides it only if the pointer has not come back. Its
        /// template is a rounded pill that turns a warmer color on hover.
        /// </summary>
        private void AddAgeButton(System.Windows.Controls.Grid grid) {
            ageButton = new System.Windows.Controls.Button {
                Visibility = System.Windows.Visibility.Collapsed,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(1, 0, 1, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontFamily = new System.Windows.Media.FontFamily("Microsoft YaHei UI"),
                FontSize = 11,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(38, 56, 84)),
                Focusable = false,
                Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
                    "<Border Name='Pill' Padding='6,4' Background='#FFFCF5' BorderBrush='#B5AA93' BorderThickness='1' CornerRadius='9'>" +
                    "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
                    "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'>" +
                    "<Setter TargetName='Pill' Property='Background' Value='#FFEDBD'/></Trigger></ControlTemplate.Triggers></ControlTemplate>")
            };
            System.Windows.Controls.Grid.SetRow(ageButton, 1);
            grid.Children.Add(ageButton);
            ageButton.Click += (s, e) => {
                e.Handled = true;
                app.ToggleAge();
            };

            System.Windows.Threading.DispatcherTimer hide = new System.Windows.Threading.DispatcherTimer {
                Interval = System.TimeSpan.FromMilliseconds(420)
            };
            // Stopping first makes each leave produce at most one hide check.
            hide.Tick += (s, e) => {
                hide.Stop();
                if (!IsMouseOver) ageButton.Visibility = System.Windows.Visibility.Collapsed;
            };
            MouseEnter += (s, e) => {
                hide.Stop();
                ageButton.Visibility = System.Windows.Visibility.Visible;
            };
            MouseLeave += (s, e) => {
                hide.Stop();
                hide.Start();
            };
            // Stops a pending hide so the timer doesn't tick after the window has closed.
            Closed += (s, e) => hide.Stop();
        }

        /// <summary>
        /// While an age transition is running, the button is disabled, fully transparent and shows
        /// a progress label. Otherwise it offers the other age: child true points to the adult
        /// version.
        /// </summary>
        internal void SetAgeButton(bool child) {
            string target = child ? "成人" : "童年";
            ageButton.IsEnabled = !app.AgeTransitionActive;
            ageButton.Opacity = app.AgeTransitionActive ? 0 : 1;
            ageButton.Content = app.AgeTransitionActive ? "换龄中…" : child ? "去成年 ›" : "回童年 ‹";
            ageButton.ToolTip = "切换全场到" + target + "版";
            System.Windows.Automation.AutomationProperties.SetName(ageButton, "切换到" + target + "版");
        }

        /// <summary>
        /// Does nothing for the guest, which has no button, and assigns only on change.
        /// </summary>
        internal void PlaceAgeButton(bool right) {
            if (ageButton == null) return;
            System.Windows.HorizontalAlignment alignment = right
                ? System.Windows.HorizontalAlignment.Right
                : System.Windows.HorizontalAlignment.Left;
            if (ageButton.HorizontalAlignment != alignment) ageButton.HorizontalAlignment = alignment;
        }

        /// <summary>
        /// For the left or right edge, the button is moved 90 units in from that side and 36 units
        /// down. For the top edge it drops 22 units, and the bubble is shifted 152 units down so it
        /// renders over the art rather than in the top row. Any other value restores the defaults.
        /// </summary>
        internal void SetPageChrome(string edge) {
            if (edge == pageChrome) return;
            pageChrome = edge;
            if (ageButton != null) {
                ageButton.Margin = edge == "left" ? new System.Windows.Thickness(90, 36, 1, 0)
                    : edge == "right" ? new System.Windows.Thickness(1, 36, 90, 0)
                    : new System.Windows.Thickness(1, edge == "top" ? 22 : 0, 1, 0);
            }
            bubble.RenderTransform = edge == "top"
                ? (System.Windows.Media.Transform)new System.Windows.Media.TranslateTransform(0, 152)
                : System.Windows.Media.Transform.Identity;
        }

        /// <summary>
        /// Zeroing the deadline keeps a later UpdateSpeech from treating an old message as still
        /// current.
        /// </summary>
        internal void Hush() {
            speechUntil = 0;
            bubble.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Example: with Now = 10 and seconds = 3, the bubble stays until the first UpdateSpeech
        /// call with a time above 13.
        /// </summary>
        internal void Say(string text, double seconds) {
            words.Text = text;
            bubble.Visibility = System.Windows.Visibility.Visible;
            speechUntil = app.Now + seconds;
        }

        internal void Emote(string mode, double seconds) {
            Temporary = mode;
            TemporaryStart = app.Now;
            TemporaryUntil = TemporaryStart + seconds;
        }

        internal void UpdateSpeech(double time) {
            // The comparison is strict, so a time exactly equal to the deadline still shows the
            // bubble.
            if (time > speechUntil) bubble.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void OnPress(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // A second press while already held is ignored, so start and PressTime keep their
            // first values.
            if (down) return;
            start = NativeDesktop.Cursor();
            origin = new System.Windows.Point(Left, Top);
            down = true; moved = false;
            PressTime = app.Now;
            // Capture makes move and release events keep arriving when the cursor leaves the art
            // during a drag.
            Art.CaptureMouse();
            e.Handled = true;
        }

        private void OnMove(object sender, System.Windows.Input.MouseEventArgs e) {
            if (!down) return;
            MoveToCursor(NativeDesktop.Cursor());
        }

        /// <summary>
        /// Small jitters under 4 units don't count as a drag, so a click stays a poke or a long
        /// press.
        /// </summary>
        private void MoveToCursor(System.Windows.Point cursor) {
            System.Windows.Vector delta = cursor - start;
            if (!moved && delta.Length < 4) return;
            if (!moved) {
                // Read before OnGrab, so it reflects the state from before the grab.
                bool over = app.OnBrowserPage;
                app.OnGrab(this);
                if (over) {
                    // Recenters the window on the cursor: 90 is half the 180 width. Example: a
                    // press at (500, 400) gives origin (410, 265).
                    origin = new System.Windows.Point(start.X - 90, start.Y - 135);
                }
            }
            moved = true;
            Left = origin.X + delta.X;
            Top = origin.Y + delta.Y;
            app.FollowDrag(this);
            // Only the non-guest passes the cursor on to the app's browser-drag handling.
            if (!IsGuest) app.UpdateBrowserDrag(cursor);
        }

        private void OnRelease(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (!down) return;
            System.Windows.Point cursor = NativeDesktop.Cursor();
            // Applies the final cursor position first, so a drop lands exactly where the button
            // was released.
            MoveToCursor(cursor);
            bool wasMoved = moved;
            double held = app.Now - PressTime;
            down = false; moved = false;
            Art.ReleaseMouseCapture();
            e.Handled = true;
            // A drag ends in Drop; otherwise a hold of more than 0.48 seconds counts as a set-down
            // and anything shorter is a poke.
            if (wasMoved) app.Drop(this, cursor);
            else if (held > 0.48) app.OnSetDown(this);
            else app.Poke(this);
        }
    }
}
