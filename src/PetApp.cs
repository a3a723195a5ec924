using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ComicDesk {
    /// <summary>
    /// Starts the program and drives every figure on screen. One frame timer poses them; the mouse
    /// handlers of PetWindow and the rows of the menu call in here.
    /// </summary>
    internal sealed class PetApp {
        /// <summary>A PetWindow's art row starts 55 below its top, under the speech bubble row.</summary>
        private const double ArtTop = 55;
        /// <summary>Portraits stand on canvas y 173, so this puts the feet on a line.</summary>
        private const double FootY = ArtTop + 173;
        /// <summary>A seated figure's seat line is canvas y 127.</summary>
        private const double SeatY = ArtTop + 127;
        /// <summary>Story figures stand this far apart, which is also their shared bench's spacing.</summary>
        private const double Spacing = 80;
        private const double RunPower = .6;
        private static readonly string[] TopMotions = { "look", "sit", "tidy", "sit", "brace" };
        private static readonly string[] SideMotions = { "peek", "tidy", "brace", "shy", "rest" };
        internal static readonly string DataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ComicDeskBuddyCompetition");

        private readonly Application application;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly DispatcherTimer timer;
        private readonly Random random = new Random();
        private readonly Dictionary<string, BitmapSource> portraits = new Dictionary<string, BitmapSource>();
        private readonly Journal journal = new Journal(DataFolder);
        private readonly TaskStore tasks = new TaskStore(DataFolder);
        private readonly PetWindow host;
        private readonly List<PetWindow> guests = new List<PetWindow>();
        /// <summary>Guests the user has dragged away: they stay where they were dropped, off the ledge.</summary>
        private readonly HashSet<PetWindow> strays = new HashSet<PetWindow>();
        private TaskBubbleWindow cloud;
        private string hiddenDraft;
        private bool child;
        private double lastTick;
        private double ageStart = -1;
        private bool ageFromChild;
        private string gait;
        private double gaitTarget, walkX;
        private ComicStory story;
        private ComicFrame[] beats;
        private int beat;
        private double beatStart;
        private bool followUp, waiting, bench, together, sheltered;
        private readonly HashSet<string> told = new HashSet<string>();
        private IntPtr dropPage;
        private Rect dropArea, page;
        private string dropEdge, pageEdge, pageMotion;
        private Thickness pageInset;
        private double pageAlong, pageMotionStart, pagePhase, pageReactUntil;
        private int pageDirection = 1, pageStep;
        private bool pageCorner;

        [STAThread]
        internal static int Main(string[] args) {
            if (args.Length > 0 && args[0] == "--self-test") return StudyCoach.RunSelfTest();
            Application application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            new PetApp(application);
            return application.Run();
        }

        private PetApp(Application application) {
            this.application = application;
            host = new PetWindow(this, Portrait("hero", child), false) { Actor = "hero" };
            host.Art.SetPortrait(Portrait("hero", child), child, "hero");
            host.SetAgeButton(child);
            Rect work = SystemParameters.WorkArea;
            host.Left = HomeX(work);
            host.Top = work.Bottom - FootY;
            host.Show();
            timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
            timer.Tick += delegate { Tick(); };
            timer.Start();
        }

        internal static double Clip(double value, double min, double max) { return Math.Max(min, Math.Min(max, value)); }

        /// <summary>Seconds since the start; speech, presses and every pose are timed by it.</summary>
        internal double Now { get { return clock.Elapsed.TotalSeconds; } }

        internal bool AgeTransitionActive { get { return ageStart >= 0; } }

        internal bool OnBrowserPage { get { return pageEdge != null; } }

        private IEnumerable<PetWindow> Figures {
            get {
                yield return host;
                foreach (PetWindow guest in guests) yield return guest;
            }
        }

        /// <summary>Portraits are loaded once, so PetArt sees the same bitmap and keeps its cuts.</summary>
        private BitmapSource Portrait(string actor, bool young) {
            string name = "cast-" + (young ? "child" : "adult") + "-" + actor + ".png";
            BitmapSource image;
            if (portraits.TryGetValue(name, out image)) return image;
            using (Stream data = typeof(PetApp).Assembly.GetManifestResourceStream(name)) {
                if (data == null) throw new FileNotFoundException("缺少角色立绘 " + name);
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = data; bitmap.EndInit(); bitmap.Freeze();
                portraits[name] = bitmap;
                return bitmap;
            }
        }

        private static double HomeX(Rect work) { return work.Right - 300; }

        private Rect HostWork() { return NativeDesktop.WorkArea(new Point(host.Left + 90, host.Top + FootY - 1)); }

        private void Tick() {
            double now = Now, dt = Clip(now - lastTick, 0, .1);
            lastTick = now;
            if (AgeTransitionActive) UpdateAge(now);
            if (story != null) UpdateStory(now);
            if (!host.Dragging) {
                if (host.Anchor != IntPtr.Zero) Ride();
                else if (gait != null) Stroll(now, dt);
                else if (!host.Parked) host.Top = HostWork().Bottom - FootY;
                if (pageEdge != null) LiveOnPage(now, dt);
            }
            foreach (PetWindow figure in Figures) Animate(figure, now);
            host.PlaceAgeButton(guests.Exists(guest => guest.Left < host.Left));
            FollowCloud();
        }

        private void Animate(PetWindow figure, double now) {
            figure.UpdateSpeech(now);
            if (figure.Dragging) figure.Art.Pose("grab", now, 1);
            else if (figure == host && (gait != null || pageEdge != null)) return;
            else if (now < figure.TemporaryUntil) figure.Art.Pose(figure.Temporary, now - figure.TemporaryStart, .7);
            else if (story != null) figure.Art.Pose(StoryPose(figure), now - beatStart, .6);
            else figure.Art.Pose(figure.Art.Perched ? "perch" : "idle", now, .3);
        }

        internal void OnGrab(PetWindow figure) {
            figure.Hush();
            figure.TemporaryUntil = 0;
            figure.Parked = false;
            if (figure != host) {
                strays.Add(figure);
                figure.Art.ClearBrowserEdge();
                figure.SetPageChrome(null);
                return;
            }
            gait = null;
            dropEdge = null;
            LeavePage();
            host.Anchor = IntPtr.Zero;
            host.Art.Perched = false;
        }

        internal void FollowDrag(PetWindow figure) {
            if (figure == host) CheckApproach();
            FollowCloud();
        }

        internal void Drop(PetWindow figure, Point cursor) {
            figure.LastArrival = Now;
            if (figure == host) CheckApproach();
            if (figure == host && together) {
                // Dragged in beside the guest: it stands right next to it under the one umbrella.
                host.Top = guests[0].Top;
                host.Left = guests[0].Left + (host.Left < guests[0].Left ? -Spacing : Spacing);
                host.Parked = true;
            } else if (figure == host && dropEdge != null && (story == null || dropEdge == "top")) TakePage(cursor);
            else if (figure != host || !Perch()) figure.Parked = true;
            FollowCloud();
        }

        /// <summary>
        /// Dropped with its feet on the top edge of an app window, the host sits there. Windows are
        /// tried topmost first; one that covers the feet hides the edges below it.
        /// </summary>
        private bool Perch() {
            Point feet = new Point(host.Left + 90, host.Top + FootY);
            foreach (WindowInfo window in NativeDesktop.Windows()) {
                Rect bounds = window.Bounds;
                if (feet.X < bounds.Left || feet.X > bounds.Right) continue;
                if (Math.Abs(feet.Y - bounds.Top) <= 24) {
                    host.Anchor = window.Handle;
                    host.AnchorFraction = (feet.X - bounds.Left) / bounds.Width;
                    host.Art.Perched = true;
                    host.Top = bounds.Top - SeatY;
                    return true;
                }
                if (feet.Y > bounds.Top && feet.Y < bounds.Bottom) return false;
            }
            return false;
        }

        /// <summary>
        /// Keeps the host on the window it sits on. When that window closes, hides or is minimised,
        /// the host goes back to the taskbar floor, and its guests with it.
        /// </summary>
        private void Ride() {
            Rect? bounds = NativeDesktop.Bounds(host.Anchor);
            if (!bounds.HasValue) {
                LeavePage();
                ToFloor();
                return;
            }
            Rect b = bounds.Value;
            if (pageEdge != null) {
                page = new Rect(b.Left + pageInset.Left, b.Top + pageInset.Top,
                    Math.Max(1, b.Width - pageInset.Left - pageInset.Right), Math.Max(1, b.Height - pageInset.Top - pageInset.Bottom));
                return;
            }
            MoveHost(b.Left + host.AnchorFraction * b.Width - 90, b.Top - SeatY);
        }

        /// <summary>Story guests ride along with the host, but for those the user dragged away.</summary>
        private void MoveHost(double left, double top) {
            double dx = left - host.Left, dy = top - host.Top;
            if (dx == 0 && dy == 0) return;
            host.Left = left; host.Top = top;
            foreach (PetWindow guest in guests) {
                if (strays.Contains(guest)) continue;
                guest.Left += dx; guest.Top += dy;
            }
        }

        private void ToFloor() {
            Rect work = HostWork();
            host.Anchor = IntPtr.Zero;
            foreach (PetWindow figure in Figures) figure.Art.Perched = false;
            host.Parked = false;
            MoveHost(Clip(host.Left, work.Left - 40, work.Right - 140), work.Bottom - FootY);
            host.LastArrival = Now;
        }

        /// <summary>A still press held over 0.48 s settles the pet where it is.</summary>
        internal void OnSetDown(PetWindow figure) {
            if (figure == host) gait = null;
            figure.Parked = figure.Anchor == IntPtr.Zero;
            figure.LastArrival = Now;
            figure.Emote("tidy", 1.2);
            // In a story the bubble keeps the story's line.
            if (story == null) figure.Say("好，就待在这儿。", 1.6);
        }

        internal void Poke(PetWindow figure) {
            if (figure != host) {
                figure.Emote("surprise", 1.1);
                figure.Say("嗯？", 1.2);
                return;
            }
            gait = null;
            // A journal that cannot be written must not take the reaction with it.
            try { journal.MarkPoked(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            bool guarded = journal.GuardedToday;
            pageReactUntil = Now + 1.3;
            host.Emote(guarded ? "guard" : "surprise", 1.3);
            // In a story the bubble keeps the story's line.
            if (story == null) host.Say(guarded ? "昨天戳过，今天还戳？" : "哎呀，被戳到了！", 1.8);
        }

        internal void OnApproach(PetWindow figure) {
            if (figure.Pressed || story != null || (figure == host && gait != null)) return;
            if (figure == host && pageEdge != null) { pageReactUntil = Now + 1; return; }
            bool guarded = figure == host && journal.GuardedToday;
            figure.Emote(guarded ? "avoid" : "glance", guarded ? 1.4 : 1);
        }

        /// <summary>Walks or runs along the taskbar floor to target, or to a spot of its own.</summary>
        private void StartGait(string kind, double? target) {
            // During the age change the hero holds still.
            if (AgeTransitionActive) return;
            EndStory();
            LeavePage();
            ToFloor();
            Rect work = HostWork();
            double min = work.Left - 40, max = work.Right - 140;
            walkX = host.Left;
            if (target.HasValue) gaitTarget = Clip(target.Value, min, max);
            else if (kind == "run") gaitTarget = walkX - min > max - walkX ? min : max;
            else gaitTarget = Clip(walkX + (random.Next(2) == 0 ? -1 : 1) * (160 + random.NextDouble() * 240), min, max);
            host.Art.Facing = gaitTarget < walkX ? -1 : 1;
            gait = kind;
        }

        /// <summary>
        /// A run moves the window RunningSpeed DIPs a second, as the time-driven run cycle expects.
        /// A walk hands PetArt the distance the window really moved, so the feet stay planted.
        /// </summary>
        private void Stroll(double now, double dt) {
            bool running = gait == "run";
            double speed = running ? PetArt.RunningSpeed(RunPower, child) : child ? 34 : 40;
            double before = host.Left + (child ? 0 : host.Art.WalkOffsetX);
            double left = gaitTarget - walkX;
            walkX = Math.Abs(left) <= speed * dt ? gaitTarget : walkX + Math.Sign(left) * speed * dt;
            host.PlaceWalkingX(walkX);
            if (running) host.Art.Pose("run", now, RunPower);
            else host.Art.PoseMoved("walk", now, .5, Math.Abs(host.Left + (child ? 0 : host.Art.WalkOffsetX) - before));
            if (walkX == gaitTarget) {
                gait = null;
                host.LastArrival = now;
            }
        }

        internal void ToggleAge() {
            if (AgeTransitionActive) return;
            gait = null;
            ageFromChild = child;
            ageStart = Now;
            host.SetAgeButton(child);
        }

        /// <summary>Growing up plays over 4.5 s and growing down over 6.4 s; then every figure turns.</summary>
        private void UpdateAge(double now) {
            double progress = (now - ageStart) / (ageFromChild ? 4.5 : 6.4);
            if (progress < 1) {
                host.Art.SetAgeTransition(ageFromChild, progress);
                return;
            }
            ageStart = -1;
            child = !ageFromChild;
            foreach (PetWindow figure in Figures) figure.Art.SetPortrait(Portrait(figure.Actor, child), child, figure.Actor);
            host.Art.EndAgeTransition();
            host.SetAgeButton(child);
            if (story == null) return;
            ClearStaging();
            beats = story.Beats(child, followUp);
            if (beat >= beats.Length) EndStory();
            else ShowBeat(now);
        }

        internal void OpenMenu(PetWindow figure) {
            ContextMenu menu = MenuSkin.Create(Portrait("hero", child), Status());
            menu.Items.Add(MenuSkin.Command("散散步", "auto", delegate { StartGait("walk", null); }));
            menu.Items.Add(MenuSkin.Command("跑一圈", "run", delegate { StartGait("run", null); }));
            menu.Items.Add(MenuSkin.Command("回家", "home", delegate { StartGait("walk", HomeX(HostWork())); }));
            menu.Items.Add(MenuSkin.Divider());
            menu.Items.Add(MenuSkin.Toggle("待办云", "memo", cloud != null && cloud.IsVisible, ToggleCloud));
            menu.Items.Add(MenuSkin.Command("找到下一步", "pencil", OpenCoach));
            MenuItem stories = MenuSkin.Group("漫画小剧场", "rehearsal");
            foreach (ComicStory each in ComicStories.All) {
                MenuItem row = MenuSkin.Command(each.Title, "guest", delegate { StartStory(each); });
                row.ToolTip = each.Note + "\n" + each.Credit;
                stories.Items.Add(row);
            }
            menu.Items.Add(stories);
            menu.Items.Add(MenuSkin.Divider());
            menu.Items.Add(MenuSkin.Command("退出", "exit", Exit));
            menu.PlacementTarget = figure.Art;
            menu.Placement = PlacementMode.MousePoint;
            // Only a menu in the foreground closes on a click elsewhere.
            menu.Opened += delegate { NativeDesktop.BringToFront(menu); };
            menu.IsOpen = true;
        }

        private string Status() {
            if (story != null) return "正在上演：" + story.Title;
            if (pageEdge != null) return "在网页边上玩";
            if (host.Art.Perched) return "坐在窗口上";
            return (child ? "童年版" : "成人版") + (journal.GuardedToday ? " · 今天有点戒备" : " · 桌面待命");
        }

        private void Exit() {
            timer.Stop();
            EndStory();
            if (cloud != null) cloud.Close();
            host.Close();
            application.Shutdown();
        }

        private void ToggleCloud() {
            if (cloud == null || !cloud.IsVisible) {
                ShowCloud();
                return;
            }
            hiddenDraft = cloud.Editor.CaptureHiddenDraft();
            cloud.Hide();
        }

        private void ShowCloud() {
            if (cloud == null) {
                cloud = new TaskBubbleWindow(host, tasks);
                cloud.LayoutRequested += FollowCloud;
            }
            if (cloud.IsVisible) return;
            cloud.Show();
            cloud.Editor.RestoreHiddenDraft(hiddenDraft);
            hiddenDraft = null;
            FollowCloud();
        }

        private void OpenCoach() {
            ShowCloud();
            cloud.Editor.OpenStudyCoach(host);
        }

        /// <summary>
        /// The cloud floats above the hero's head, or above its speech while it speaks, and keeps
        /// clear of every figure on screen.
        /// </summary>
        private void FollowCloud() {
            if (cloud == null || !cloud.IsVisible) return;
            Rect cast = Rect.Empty;
            foreach (PetWindow figure in Figures) cast.Union(new Rect(figure.Left, figure.Top + ArtTop, figure.Width, figure.Height - ArtTop));
            double headY = host.Top + ArtTop + (child ? 34 : 12) + (host.Art.Perched || host.Art.SharedBench ? 20 : 0);
            Point head = new Point(host.Left + 90, headY);
            cloud.Follow(NativeDesktop.WorkArea(head), head, host.Speaking ? host.Top : headY - 4, cast);
        }

        private void StartStory(ComicStory next) {
            EndStory();
            gait = null;
            if (pageEdge != null && pageEdge != "top") {
                LeavePage();
                ToFloor();
            }
            story = next;
            // The second visit of a story with a follow-up plays the follow-up.
            followUp = !told.Add(next.Id);
            beats = next.Beats(child, followUp);
            string[] actors = next.Second == null ? new[] { next.Guest } : new[] { next.Guest, next.Second };
            foreach (string actor in actors) {
                PetWindow guest = new PetWindow(this, Portrait(actor, child), true) { Actor = actor, LastArrival = Now };
                guest.Art.SetPortrait(Portrait(actor, child), child, actor);
                guests.Add(guest);
            }
            LineUp();
            foreach (PetWindow guest in guests) guest.Show();
            beat = -1;
            NextBeat(Now);
        }

        /// <summary>
        /// The guests stand in a row beside the hero, on the side of the work area with more room.
        /// On a page's top ledge they sit beside it, on the page's wider side.
        /// </summary>
        private void LineUp() {
            strays.Clear();
            // A beat that waits for the hero to be dragged over needs the guest standing apart.
            int gap = Array.Exists(beats, frame => frame.WaitForApproach) ? 2 : 1, side;
            if (pageEdge == "top") {
                side = pageAlong < page.Width / 2 ? 1 : -1;
                // The hero moves along the ledge as far as the row needs to stay on the page.
                double reach = 50 + Spacing * (guests.Count + gap - 1);
                pageAlong = side > 0 ? Math.Min(pageAlong, page.Width - reach) : Math.Max(pageAlong, reach);
                PlaceOnPage();
            } else {
                Rect work = HostWork();
                side = host.Left + 90 < work.Left + work.Width / 2 ? 1 : -1;
            }
            for (int i = 0; i < guests.Count; i++) {
                PetWindow guest = guests[i];
                guest.Art.Facing = -side;
                guest.Art.Perched = host.Art.Perched;
                guest.Left = host.Left + side * Spacing * (i + gap);
                guest.Top = host.Top;
                if (pageEdge == "top") {
                    guest.SetPageChrome("top");
                    guest.Art.SetBrowserEdge("top", "sitPair", 0, -side, false);
                }
            }
            host.Art.Facing = side;
            int seat = 0;
            List<PetWindow> row = new List<PetWindow>(Figures);
            row.Sort((a, b) => a.Left.CompareTo(b.Left));
            foreach (PetWindow figure in row) {
                figure.Art.StoryId = story.Id;
                figure.Art.BenchSpacing = Spacing;
                figure.Art.BenchCount = row.Count;
                figure.Art.BenchIndex = seat++;
            }
        }

        private void NextBeat(double now) {
            if (++beat >= beats.Length) {
                EndStory();
                return;
            }
            ShowBeat(now);
        }

        /// <summary>
        /// Starts the current beat: props, waiting, staging and the speaker's line. After an age
        /// switch the same beat starts again in the new version.
        /// </summary>
        private void ShowBeat(double now) {
            ComicFrame frame = beats[beat];
            beatStart = now;
            waiting = frame.WaitForApproach && !together;
            host.Art.SceneProp(frame.HeroProp);
            guests[0].Art.SceneProp(frame.GuestProp);
            if (guests.Count > 1) guests[1].Art.SceneProp(frame.SecondProp);
            // Once anyone sits, all of them share one bench to the end.
            bench |= frame.Hero == "perch" || frame.Guest == "perch" || frame.Second == "perch";
            // The rain story's shelter likewise holds from the beat that brings it.
            sheltered |= frame.GuestProp == "shelter";
            Stage();
            foreach (PetWindow figure in Figures) figure.Hush();
            PetWindow speaker = frame.Speaker == "primary" ? guests[0] : frame.Speaker == "secondary" && guests.Count > 1 ? guests[1] : host;
            // A guest hidden inside the hero's scene speaks from the hero's bubble.
            if (!speaker.IsVisible) speaker = host;
            if (!string.IsNullOrEmpty(frame.Text)) speaker.Say(frame.Text, waiting ? double.PositiveInfinity : frame.Seconds);
        }

        private void UpdateStory(double now) {
            if (!waiting && now - beatStart >= beats[beat].Seconds) NextBeat(now);
            if (story != null) Stage();
        }

        /// <summary>
        /// The staging a beat needs beyond poses. A guest's "shelter" is the rain story's: the
        /// child shares one umbrella with the cat once it has been dragged in; the adult sits under
        /// the arched cat, drawn in the hero's own window, and wipes its ear while reaching. On the
        /// ledge, where only the edge scene is drawn, the cat sits beside the hero.
        /// </summary>
        private void Stage() {
            ComicFrame frame = beats[beat];
            PetWindow guest = guests[0];
            foreach (PetWindow figure in Figures) figure.Art.SharedBench = bench;
            if (sheltered && !child && pageEdge == null) {
                host.Art.SetShelter(Portrait(guest.Actor, child));
                host.Art.ShelterHeadOnRight = guest.Left > host.Left;
                host.Art.WipingEar = frame.Hero == "reach";
                guest.Hide();
            } else if (sheltered && together) {
                foreach (PetWindow figure in Figures) {
                    PetWindow partner = figure == host ? guest : host;
                    figure.Art.SharedUmbrella = true;
                    figure.Art.UmbrellaPartnerOffset = partner.Left - figure.Left;
                    figure.Art.UmbrellaYOffset = 0;
                    figure.Art.UmbrellaCatOnRight = guest.Left > host.Left;
                }
            }
        }

        private string StoryPose(PetWindow figure) {
            ComicFrame frame = beats[beat];
            return figure == host ? frame.Hero : figure == guests[0] ? frame.Guest : frame.Second;
        }

        /// <summary>A waiting beat goes on once the hero has been dragged next to the guest.</summary>
        private void CheckApproach() {
            if (story == null || !waiting) return;
            PetWindow guest = guests[0];
            if (Math.Abs(host.Left - guest.Left) > Spacing + 24 || Math.Abs(host.Top - guest.Top) > 60) return;
            waiting = false;
            together = true;
            beatStart = Now;
        }

        /// <summary>The guests leave and the hero keeps no prop, scene or staging of the story.</summary>
        private void EndStory() {
            if (story == null) return;
            story = null;
            waiting = bench = together = sheltered = false;
            foreach (PetWindow guest in guests) guest.Close();
            guests.Clear();
            strays.Clear();
            ClearStaging();
            host.Hush();
            host.Art.SceneProp(null);
            host.Art.StoryId = null;
            host.Art.SharedBench = false;
            host.Art.BenchCount = 2;
            host.Art.BenchIndex = 0;
        }

        /// <summary>Undoes the rain staging, which Stage sets anew for the current age.</summary>
        private void ClearStaging() {
            foreach (PetWindow figure in Figures) {
                figure.Art.SharedUmbrella = false;
                if (figure.IsGuest) figure.Show();
            }
            host.Art.WipingEar = false;
            host.Art.SetShelter(null);
        }

        /// <summary>
        /// While the hero is dragged, finds the browser page under the cursor (only the topmost
        /// window there counts) and the page edge nearest to it.
        /// </summary>
        internal void UpdateBrowserDrag(Point cursor) {
            dropEdge = null;
            foreach (WindowInfo window in NativeDesktop.Windows()) {
                if (!window.Bounds.Contains(cursor)) continue;
                Rect? area = NativeDesktop.PageArea(window.Handle);
                if (!area.HasValue || !area.Value.Contains(cursor)) return;
                Rect p = area.Value;
                double top = cursor.Y - p.Top, bottom = p.Bottom - cursor.Y, left = cursor.X - p.Left, right = p.Right - cursor.X;
                double nearest = Math.Min(Math.Min(top, bottom), Math.Min(left, right));
                dropEdge = nearest == top ? "top" : nearest == bottom ? "bottom" : nearest == left ? "left" : "right";
                dropPage = window.Handle;
                dropArea = p;
                return;
            }
        }

        /// <summary>The hero takes the page edge it was dropped at and rides the browser window.</summary>
        private void TakePage(Point cursor) {
            Rect? bounds = NativeDesktop.Bounds(dropPage);
            if (!bounds.HasValue) {
                host.Parked = true;
                return;
            }
            Rect b = bounds.Value;
            page = dropArea;
            pageInset = new Thickness(page.Left - b.Left, page.Top - b.Top, b.Right - page.Right, b.Bottom - page.Bottom);
            host.Anchor = dropPage;
            host.Art.Perched = false;
            pageEdge = dropEdge;
            dropEdge = null;
            pageCorner = false;
            pageStep = 0;
            pagePhase = .25;
            bool side = pageEdge == "left" || pageEdge == "right";
            pageAlong = side ? cursor.Y - page.Top : Clip(cursor.X - page.Left, 40, page.Width - 40);
            pageDirection = pageEdge == "bottom" && pageAlong < page.Width / 2 ? -1 : 1;
            host.SetPageChrome(pageEdge);
            StartPageMotion(pageEdge == "top" ? TopMotions[0] : side ? SideMotions[0] : "walk");
            if (story == null) return;
            // A story shares the top ledge: every guest, the rain story's cat too, sits beside the hero.
            ClearStaging();
            LineUp();
        }

        private void StartPageMotion(string motion) {
            pageMotion = motion;
            pageMotionStart = Now;
        }

        private static double MotionLength(string motion) {
            switch (motion) {
                case "look": return 5;
                case "sit": return 6;
                case "tidy": return 2.6;
                case "peek": return 2.4;
                case "shy": return 2;
                case "rest": return 3;
                case "corner": return 2;
                case "returnWalk": return 1.6;
                default: return 1.8;
            }
        }

        /// <summary>
        /// Lives on the page edge: the ledge's motions on top, peeks at the sides, and on the
        /// bottom a walk that turns the corner at a side, peeks there and walks back.
        /// </summary>
        private void LiveOnPage(double now, double dt) {
            if (AgeTransitionActive) {
                // The hero holds still while it changes age and then goes on where it was.
                pageMotionStart += dt;
                PlaceOnPage();
                return;
            }
            double progress;
            if (pageEdge == "bottom" && pageMotion == "walk") {
                double step = (child ? 40 : 50) * dt;
                pageAlong += pageDirection * step;
                pagePhase = (pagePhase + step / PetArt.PageStrideLength(child)) % 1;
                progress = pagePhase;
                if (pageDirection < 0 ? pageAlong <= 40 : pageAlong >= page.Width - 40) {
                    // The corner starts in the walk's phase, 40 DIPs further out: on the page side.
                    host.Art.CornerEntryStride = pagePhase;
                    pageAlong = pageDirection < 0 ? 0 : page.Width;
                    StartPageMotion("corner");
                    progress = 0;
                }
            } else {
                progress = (now - pageMotionStart) / MotionLength(pageMotion);
                if (progress >= 1) {
                    NextPageMotion();
                    // The walk goes on in the phase the return walk ended in.
                    progress = pageMotion == "walk" ? pagePhase : 0;
                }
            }
            string motion = story != null && pageEdge == "top" ? "sitPair" : pageMotion;
            bool reacting = now < pageReactUntil;
            PlaceOnPage();
            host.Art.SetBrowserEdge(pageEdge, motion, progress, pageEdge == "top" ? host.Art.Facing : pageDirection, reacting);
            foreach (PetWindow guest in guests)
                if (!strays.Contains(guest)) guest.Art.SetBrowserEdge("top", "sitPair", progress, guest.Art.Facing, reacting);
        }

        private void NextPageMotion() {
            if (pageEdge == "top") StartPageMotion(TopMotions[++pageStep % TopMotions.Length]);
            else if (pageMotion == "corner") {
                // The corner ends as a side peek: hidden for the adult, still showing for the child.
                pageEdge = pageDirection < 0 ? "left" : "right";
                pageCorner = true;
                pageAlong = page.Height - 84;
                pageStep = child ? 1 : 0;
                host.SetPageChrome(pageEdge);
                StartPageMotion(SideMotions[pageStep]);
            } else if (pageMotion == "returnWalk") {
                pageAlong = pageDirection > 0 ? 40 : page.Width - 40;
                pagePhase = .25;
                StartPageMotion("walk");
            } else if (pageCorner && pageMotion == "tidy") {
                pageAlong = pageEdge == "left" ? 0 : page.Width;
                pageDirection = pageEdge == "left" ? 1 : -1;
                pageEdge = "bottom";
                pageCorner = false;
                host.SetPageChrome(pageEdge);
                StartPageMotion("returnWalk");
            } else StartPageMotion(SideMotions[++pageStep % SideMotions.Length]);
        }

        /// <summary>
        /// PetArt's page geometry: the toolbar line at canvas y 20 on top, the page side through
        /// the window's centre, and the floor (canvas y 172) on the page's bottom.
        /// </summary>
        private void PlaceOnPage() {
            if (pageEdge == "top") {
                pageAlong = Clip(pageAlong, 50, page.Width - 50);
                MoveHost(page.Left + pageAlong - 90, page.Top - ArtTop - 20);
            } else if (pageEdge == "bottom") {
                host.PlaceWalkingX(page.Left + pageAlong - 90);
                host.Top = page.Bottom - ArtTop - 172;
            } else {
                pageAlong = Clip(pageAlong, 60, page.Height - 60);
                MoveHost((pageEdge == "left" ? page.Left : page.Right) - 90, page.Top + pageAlong - ArtTop - 88);
            }
        }

        /// <summary>Off the page the hero's edge scene and page chrome go, and so do the guests'.</summary>
        private void LeavePage() {
            if (pageEdge == null) return;
            pageEdge = null;
            host.Anchor = IntPtr.Zero;
            foreach (PetWindow figure in Figures) {
                figure.Art.ClearBrowserEdge();
                figure.SetPageChrome(null);
            }
        }
    }
}
