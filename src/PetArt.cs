/*
 * Draws an animated desk pet into a fixed logical canvas that is scaled to fit the element and
 * aligned to its bottom edge. Callers push state through methods and properties such as PoseMoved,
 * SetPortrait, SceneProp, SetBrowserEdge, SetAgeTransition and the bench and umbrella settings;
 * each stores fields and calls InvalidateVisual, and OnRender then picks exactly one drawing path
 * from that state. Artwork comes from embedded bitmaps: a pose atlas cut into square cells,
 * age-change sheets and cast portraits. Derived bitmaps (knees, jackets, laps, walking cloth,
 * closed eyes, run frames) are built lazily from pixel passes, then frozen and cached in static or
 * instance fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ComicDesk {
    /// <summary>
    /// An element with no visual children: every pixel comes from OnRender, so each state setter
    /// below must call InvalidateVisual or the change stays invisible until some other redraw.
    /// </summary>
    public sealed class PetArt : FrameworkElement {
        /// <summary>
        /// All drawing is in this 180 x 176 space.
        /// </summary>
        const double CanvasWidth = 180, CanvasHeight = 176;
        /// <summary>
        /// ageTransition is switched on by SetAgeTransition and off by EndAgeTransition.
        /// ageFromChild selects the sheet, frame count and timeline length, and ageProgress is the
        /// clamped 0 to 1 position on that timeline.
        /// </summary>
        bool ageTransition, ageFromChild;
        double ageProgress;
        /// <summary>
        /// ageSheetName records which embedded sheet ageSheet holds, so AgeFrame only decodes again
        /// when the file changes. ageFrames holds one lazily cropped tile per frame index of that
        /// sheet.
        /// </summary>
        string ageSheetName;
        BitmapSource ageSheet;
        BitmapSource[] ageFrames;
        /// <summary>
        /// ageCoat is a single writable bitmap reused for every seated frame. agePixels and hemInk
        /// are scratch buffers sized to one tile. coatBelt is the belt row, in tile pixels, that
        /// CutAgeCoat measured for the frame in coatFrame.
        /// </summary>
        WriteableBitmap ageCoat;
        byte[] agePixels;
        bool[] hemInk;
        double coatBelt;
        /// <summary>
        /// Shared by every instance and loaded once by ReadAtlas; frame indices used elsewhere (0,
        /// 3, 4, 6, 7, 12 to 22) assume the atlas has at least that many cells.
        /// </summary>
        static BitmapSource[] atlas;
        /// <summary>
        /// portrait is the ink-cropped copy drawn on screen; portraitSource is the caller's bitmap,
        /// kept only to detect by reference whether a new image was passed in.
        /// </summary>
        BitmapSource portrait, portraitSource;
        /// <summary>
        /// selectedPortrait turns true on the first SetPortrait call and is never reset; once set,
        /// OnRender draws through DrawSelectedPet or the hero paths instead of DrawPet.
        /// </summary>
        bool selectedPortrait, child;
        string prop, actor;
        readonly bool guest;
        /// <summary>
        /// clock is the last time given to PoseMoved and entered is the time the current mode
        /// began; runCycle and strollCycle are gait phases kept in the range 0 to 1.
        /// </summary>
        double clock, strength, entered, runCycle, strollCycle;
        bool taskbarStroll;
        /// <summary>
        /// Browser-edge state from SetBrowserEdge. While browserEdge is non-null it replaces all
        /// other drawing, except during an age transition.
        /// </summary>
        string browserEdge, edgeMotion;
        double edgePhase;
        int edgeDirection;
        bool edgeReacting;
        /// <summary>
        /// edgeBlink is valid only while edgeBlinkSource equals portrait; gripInk and gripBounds
        /// are valid only while gripPicture and gripSource match the current portrait and hand
        /// point.
        /// </summary>
        BitmapSource edgeBlinkSource, edgeBlink, gripPicture, gripInk;
        Point gripSource;
        Rect gripBounds;
        /// <summary>
        /// Static run inks, filled once by LoadRunnerInk and shared by all instances.
        /// </summary>
        static BitmapSource runnerFace, youngFace, runCoatRight, runCoatLeft, armNear, armFar, legInk, farLegInk;
        /// <summary>
        /// Seat art built by PrepareSeat: seatUpper is the part above the waist, seatedVisitor the
        /// redrawn lap (null for hero, scarf and cat), waist and hem are fractions of portrait
        /// height.
        /// </summary>
        BitmapSource seatUpper, seatedVisitor;
        double waist, hem;
        BitmapSource hangingSleeve;
        /// <summary>
        /// Built on first use from atlas frames; being static, they stay for the life of the
        /// process.
        /// </summary>
        static BitmapSource knees, startledJacket, standingLegs;
        BitmapSource shelterSource, shelterFace;
        /// <summary>
        /// Filled once by PrepareWalkingInk. The cloth arrays are raw 64 by 116 four-byte copies of
        /// the near and far trousers, sampled by WalkSurface.BandTriangle.
        /// </summary>
        static BitmapSource walkPants, walkFarPants, walkShoe, walkFarShoe;
        static byte[] frontCloth, backCloth;
        /// <summary>
        /// One point per shoe column at its lowest solid pixel, measured from the same origin used
        /// when the shoe is drawn at (-19, -8).
        /// </summary>
        static Point[] walkingSole;
        /// <summary>
        /// Frozen pens, brushes and captions for the age ruler, built once when the type
        /// initialises.
        /// </summary>
        static readonly Pen AgeRuleOutline = Stroke(Paint(158, 130, 97), .8);
        static readonly Pen AgeSmallTick = Stroke(Paint(126, 105, 82), .75);
        static readonly Brush AgeChildInk = Paint(120, 79, 48), AgeAdultInk = Paint(53, 83, 118);
        static readonly Pen AgeChildTick = Stroke(AgeChildInk, 1.65), AgeAdultTick = Stroke(AgeAdultInk, 1.65);
        static readonly Typeface AgeLabelFace = new Typeface("Microsoft YaHei UI");
        static readonly FormattedText AgeChildLabel = AgeLabel("童年", AgeChildInk), AgeAdultLabel = AgeLabel("成人", AgeAdultInk);
        /// <summary>
        /// Progress is clamped to 0..1, so callers may overshoot; every call redraws even if the
        /// values did not change.
        /// </summary>
        internal void SetAgeTransition(bool fromChild, double progress) {
            ageFromChild = fromChild;
            ageProgress = Math.Max(0, Math.Min(1, progress));
            ageTransition = true; InvalidateVisual();
        }
        /// <summary>
        /// Drops the sheet, tiles and coat buffers so their memory can be reclaimed, and resets
        /// coatFrame so the next seated transition measures the coat again.
        /// </summary>
        internal void EndAgeTransition() {
            if (!ageTransition) return;
            ageTransition = false; ageSheetName = null; ageSheet = null; ageFrames = null;
            ageCoat = null; agePixels = null; hemInk = null; coatFrame = -1; InvalidateVisual();
        }
        /// <summary>
        /// Returns one tile of a sheet laid out in rows of columns tiles of width by height. The
        /// sheet is decoded only when the file name changes, and each tile is cropped once and kept
        /// in ageFrames.
        /// </summary>
        BitmapSource AgeFrame(string file, int count, int columns, int width, int height, int frame) {
            if (ageSheetName != file) {
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(file)) {
                    if (source == null) throw new FileNotFoundException("缺少年龄切换动作图集 " + file);
                    BitmapImage sheet = new BitmapImage();
                    sheet.BeginInit(); sheet.CacheOption = BitmapCacheOption.OnLoad; sheet.StreamSource = source; sheet.EndInit(); sheet.Freeze();
                    // The sheet must hold exactly ceil(count / columns) rows. For 91 frames in 10
                    // columns of 212 by 336 that is 10 rows, so 2120 by 3360 pixels; for 129
                    // frames it is 13 rows, 2120 by 4368.
                    if (sheet.PixelWidth != columns * width || sheet.PixelHeight != ((count + columns - 1) / columns) * height) throw new InvalidDataException("年龄切换图集尺寸错误 " + file);
                    ageSheet = sheet;
                }
                // A new sheet gets a fresh tile array, and coatFrame is reset because a frame
                // number from the previous sheet no longer names the same picture.
                ageSheetName = file; ageFrames = new BitmapSource[count]; coatFrame = -1;
            }
            if (ageFrames[frame] == null) {
                // Tile position from the frame number: frame 37 with 10 columns sits in column 7,
                // row 3, so it starts at pixel (1484, 1008).
                CroppedBitmap tile = new CroppedBitmap(ageSheet, new Int32Rect((frame % columns) * width, (frame / columns) * height, width, height));
                tile.Freeze(); ageFrames[frame] = tile;
            }
            return ageFrames[frame];
        }
        /// <summary>
        /// Smoothstep: 0 at or before start, 1 at or after end, with an S curve between. Example:
        /// start 0, end 1, t .25 gives .25 * .25 * 2.5 = .156.
        /// </summary>
        static double AgeEase(double start, double end, double t) { double k = Math.Max(0, Math.Min(1, (t - start) / (end - start))); return k * k * (3 - 2 * k); }
        /// <summary>
        /// A bump that rises over a..b and falls over c..d. Example with .27, .81, 1.07, 1.57 at t
        /// 1.32: rise is 1, fall k is .5 and eases to .5, so the beat is .5.
        /// </summary>
        static double AgeBeat(double t, double a, double b, double c, double d) { return AgeEase(a, b, t) * (1 - AgeEase(c, d, t)); }
        static double AgeMix(double first, double last, double amount) { return first + (last - first) * amount; }
        void DrawAgeTransition(DrawingContext d) {
            // p is the progress spread over a timeline of 4.5 units towards adult or 6.4 towards
            // child, so every AgeBeat key below is in those units. Progress .5 from child gives p
            // 2.25.
            double duration = ageFromChild ? 4.5 : 6.4, p = ageProgress * duration;
            // The ruler moves 4 units right when a neighbour sits on the left, which DrawAgeRuler
            // also uses to put the captions on the inner side.
            bool seated = Perched || SharedBench, neighborLeft = Facing < 0 && (SharedBench || !string.IsNullOrEmpty(StoryId));
            DrawAgeRuler(d, seated, neighborLeft, p, duration);
            // Nearest frame for the progress, capped at the last one: progress .5 with 91 frames
            // gives round(45) = 45.
            int count = ageFromChild ? 91 : 129, frame = Math.Min(count - 1, (int)Math.Round(ageProgress * (count - 1)));
            BitmapSource tile = AgeFrame(ageFromChild ? "age-to-adult.png" : "age-to-child.png", count, 10, 212, 336, frame);
            if (seated) {
                // adult is the frame number divided by 20, so these ease windows are in frame
                // units. Frame 45 gives 2.25 and, going towards adult, forward smoothsteps over
                // 1.65..2.66 to about .64.
                double adult = frame / 20.0, forward = ageFromChild ? AgeEase(1.65, 2.66, adult) : 1 - AgeEase(2.03, 3.70, adult);
                DrawSeatedAge(d, forward, p, tile, frame);
            } else d.DrawImage(tile, new Rect(34, 8, 106, 168));
        }
        /// <summary>
        /// Builds ageCoat for a seated frame: the upper body is kept, a band around the measured
        /// belt keeps only line-art and lapel pixels, and everything below is cleared. It returns
        /// at once when coatFrame already equals frame.
        /// </summary>
        void CutAgeCoat(BitmapSource tile, int frame, double adult) {
            if (coatFrame == frame) return;
            int width = tile.PixelWidth, height = tile.PixelHeight;
            // Allocated once at the first tile size; every tile AgeFrame returns is 212 by 336, so
            // later frames fit the same buffers.
            if (ageCoat == null) { ageCoat = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null); agePixels = new byte[width * height * 4]; hemInk = new bool[width * height]; }
            BitmapSource cutoutSource = tile;
            // Converting to Bgra32 fixes the byte order as blue, green, red, alpha, which the
            // colour tests below rely on.
            if (tile.Format != PixelFormats.Bgra32) cutoutSource = new FormatConvertedBitmap(tile, PixelFormats.Bgra32, null, 0);
            cutoutSource.CopyPixels(agePixels, width * 4, 0);
            // Sample the coat edge over a span of columns and average the samples near the median,
            // so one stray sample cannot move the belt line.
            for (int column = 0; column < waistSamples.Length; column++) {
                // Each of the 29 sampled columns, 100 to 128, is scanned upward from row 289 to
                // row 150; if nothing matches, the loop leaves topEdge at 149.
                int topEdge = 289, left = 100 + column;
                for (; topEdge >= 150; topEdge--) {
                    int at = (topEdge * width + left) * 4;
                    // A match is a visible pixel whose blue exceeds red by more than 27 and green
                    // by more than 12, the same blue line-art test MakeJacket uses.
                    if (agePixels[at + 3] >= 40 && agePixels[at] > agePixels[at + 2] + 27 && agePixels[at] > agePixels[at + 1] + 12) break;
                }
                waistSamples[column] = topEdge;
            }
            Array.Sort(waistSamples);
            // With 29 sorted samples the median is index 14. The median always passes its own
            // closeness test, so count is at least 1 and the division below is defined.
            int median = waistSamples[waistSamples.Length / 2], sum = 0, count = 0;
            foreach (int edge in waistSamples) if (Math.Abs(edge - median) < 4) { sum += edge; count++; }
            // Mean of the kept samples plus an offset that grows from 1.6 to 4.7 with adult.
            // Samples averaging 200 with adult .5 give a belt of 203.15.
            coatBelt = (double)sum / count + AgeMix(1.60, 4.70, adult);
            // The reworked band runs from 12 rows above the belt to 29 rows below it, clipped at
            // the tile height.
            int top = (int)coatBelt - 12, bottom = Math.Min(height, (int)coatBelt + 29);
            // Only the band is cleared; rows outside it are never read from hemInk.
            Array.Clear(hemInk, top * width, (bottom - top) * width);
            for (int y = top; y < bottom; y++) for (int x = 0; x < width; x++) {
                int index = (y * width + x) * 4;
                int blue = agePixels[index], green = agePixels[index + 1], red = agePixels[index + 2];
                // A pixel is kept if it is visible and either blue line art or a strong red (red
                // over blue by more than 27, over green by more than 8, red above 112). Each hit
                // marks its 3 by 3 neighbourhood, clipped to the band.
                if (agePixels[index + 3] >= 28 && ((blue - red > 27 && blue - green > 12) || (red - blue > 27 && red - green > 8 && red > 112))) {
                    for (int yy = Math.Max(top, y - 1); yy <= Math.Min(bottom - 1, y + 1); yy++) for (int xx = Math.Max(0, x - 1); xx <= Math.Min(width - 1, x + 1); xx++) hemInk[yy * width + xx] = true;
                }
            }
            // Inside the band, unmarked pixels lose their alpha; rows above the band stay exactly
            // as in the tile.
            for (int coverage = top * width; coverage < bottom * width; coverage++) if (!hemInk[coverage]) agePixels[coverage * 4 + 3] = 0;
            // Everything below the band is cleared, so no legs from the sheet show under the
            // seated coat.
            Array.Clear(agePixels, bottom * width * 4, (height - bottom) * width * 4);
            ageCoat.WritePixels(new Int32Rect(0, 0, width, height), agePixels, width * 4, 0);
            // Recorded only after the bitmap is written, so an exception above leaves the next
            // call to try again.
            coatFrame = frame;
        }
        /// <summary>
        /// Draws a seated age-change frame: knees first, then the cut coat scaled so its belt sits
        /// on canvas y 127, both swaying with the timeline beats, and the scarf on top when it is
        /// worn.
        /// </summary>
        void DrawSeatedAge(DrawingContext d, double adult, double t, BitmapSource tile, int frame) {
            // LoadActionArt is needed here because knees comes from the atlas and may not exist
            // yet.
            CutAgeCoat(tile, frame, adult); LoadActionArt();
            // Four timed bumps that add small turns and squashes; their key times differ by
            // direction because the two sheets have different lengths.
            double reveal = ageFromChild ? AgeBeat(t, .27, .81, 1.07, 1.57) : AgeBeat(t, 3.99, 4.6, 5.35, 5.94);
            double quiet = ageFromChild ? AgeBeat(t, 2.72, 3.16, 3.91, 4.42) : AgeBeat(t, .33, .82, 1.16, 1.81);
            double memory = ageFromChild ? AgeBeat(t, 1.2, 1.62, 1.72, 2.14) : AgeBeat(t, 1.09, 1.72, 2.15, 3.65);
            double settle = ageFromChild ? AgeBeat(t, 2.05, 2.48, 2.61, 2.99) : AgeBeat(t, 3.13, 3.56, 3.69, 4.1);
            // Knee art grows from 36 to 45 units tall as adult goes 0 to 1, keeping the bitmap's
            // aspect; kneeCenter starts a little right of 90 and reaches 90 at adult 1.
            double kneeHeight = AgeMix(36, 45, adult), kneeWidth = kneeHeight * knees.PixelWidth / knees.PixelHeight, kneeCenter = 90 + (1 - adult) * .039 * 91 * 358 / 483.782;
            // The knees turn about their own centre on the bench line at y 127.
            d.PushTransform(new RotateTransform(3.5 * reveal - 4 * memory + 3 * settle, kneeCenter, 127));
            d.DrawImage(knees, new Rect(kneeCenter - kneeWidth / 2, 121, kneeWidth, kneeHeight)); d.Pop();
            double childSpan = AgeMix(138.07023411371236, 159.9266666666667, adult), sourceScale = AgeMix(0.8144478114478115, 0.6533557046979867, adult);
            // Canvas units per tile pixel. At adult 0: .5 * 91 / (138.07 * .8144) is about .405;
            // at adult 1: .5 * 106 / (159.93 * .6534) is about .507.
            double scale = .5 * AgeMix(91, 106, adult) / (childSpan * sourceScale), centerX = 90, belt = coatBelt;
            d.PushTransform(new RotateTransform(-1.3 * reveal + 1.5 * memory, centerX, 127));
            d.PushTransform(new ScaleTransform(1 + .018 * memory, 1 - .055 * memory + .02 * reveal + .04 * quiet + .013 * settle, centerX, 127));
            // Tile column 112 lands on centerX and tile row belt lands on y 127, so the measured
            // belt always meets the bench.
            d.DrawImage(ageCoat, new Rect(centerX - 112 * scale, 127 - belt * scale, tile.PixelWidth * scale, tile.PixelHeight * scale));
            // The scarf is placed inside the same coat rotation and scale, so it moves with the
            // coat.
            if (prop == "scarf" || current == "scarf") { double sx = AgeMix(90.20202074488095, 91.0322342064715, adult), sy = AgeMix(94.37948084054388, 75.71494607087828, adult); DrawScarfAt(d, new Point(sx, sy), AgeMix(.78, .83, adult)); }
            // Pops the coat scale and then the coat rotation, in the reverse order of pushing.
            d.Pop(); d.Pop();
        }
        /// <summary>
        /// Builds one 8-unit caption with a fixed culture and a pixels-per-dip of 1.
        /// </summary>
        static FormattedText AgeLabel(string text, Brush brush) { return new FormattedText(text, System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight, AgeLabelFace, 8, brush, 1); }
        /// <summary>
        /// Draws the height ruler shown during an age change, with a mark for each age that fades
        /// in at its own time.
        /// </summary>
        void DrawAgeRuler(DrawingContext d, bool seated, bool leftNeighbor, double t, double duration) {
            // Fades in between t .07 and .48 and out over the last .51 units of the timeline; at
            // zero the method draws nothing.
            double visible = AgeEase(.07, .48, t) * (1 - AgeEase(duration - .51, duration, t));
            if (visible <= 0) return;
            // Seated figures get a shorter ruler ending at the bench line (123) instead of the
            // floor (169), and their age marks sit lower.
            double guideX = leftNeighbor ? 46 : 42, childY = seated ? 36 : 34, adultY = seated ? 21 : 12, lineBottom = seated ? 123 : 169;
            d.PushOpacity(visible);
            d.DrawRoundedRectangle(BenchTop, AgeRuleOutline, new Rect(guideX - 1.75, 7, 3.5, lineBottom - 7), 1.5, 1.5);
            // Ticks every 5 units from y 12; rows where y mod 10 is 2 (12, 22, 32 and so on) get
            // the longer tick.
            for (int y = 12; y < lineBottom - 2; y += 5) d.DrawLine(AgeSmallTick, new Point(guideX + 1.4, y), new Point(guideX + (y % 10 == 2 ? 4.5 : 2.8), y));
            // Going towards adult, the child mark appears at .41..1.04 and the adult mark at
            // 2.31..2.78; going towards child both marks are fully shown from the start.
            double reveal = ageFromChild ? AgeEase(.41, 1.04, t) : 1, settle = ageFromChild ? AgeEase(2.31, 2.78, t) : 1;
            AgeNotch(d, guideX, leftNeighbor, childY, reveal, AgeChildTick, AgeChildLabel);
            AgeNotch(d, guideX, leftNeighbor, adultY, settle, AgeAdultTick, AgeAdultLabel);
            d.Pop();
        }
        /// <summary>
        /// Draws one age mark: a line that grows to 8 units past the ruler with amount, and the
        /// caption beside it, all faded by amount; zero or less draws nothing.
        /// </summary>
        static void AgeNotch(DrawingContext d, double x, bool captionInside, double y, double amount, Pen ink, FormattedText label) {
            if (amount <= 0) return;
            d.PushOpacity(amount); d.DrawLine(ink, new Point(x - 2, y), new Point(x + 8 * amount, y));
            // With captionInside the text starts 4 units right of the ruler and sits fully above
            // the line; otherwise it ends 5 units to the left and is centred on the line at about
            // half its height.
            double textX = captionInside ? x + 4 : x - 5 - label.Width;
            d.DrawText(label, new Point(textX, y - label.Height * (captionInside ? 1 : .53))); d.Pop();
        }
        /// <summary>
        /// Only the sign is read: negative faces left, anything else faces right.
        /// </summary>
        public int Facing { get; set; }
        /// <summary>
        /// Extra horizontal shift applied by OnRender only while AdultWalking is true.
        /// </summary>
        internal double WalkOffsetX { get; set; }
        /// <summary>
        /// True only for a non-guest adult outside an age change who is either strolling on the
        /// taskbar with no browser edge, or walking along a bottom browser edge.
        /// </summary>
        internal bool AdultWalking => !guest && !child && !ageTransition && (browserEdge == null ? taskbarStroll : browserEdge == "bottom" && edgeMotion == "walk");
        public bool Perched { get; set; }
        public bool SharedBench { get; set; }
        public int BenchIndex { get; set; }
        public int BenchCount { get; set; }

        /// <summary>
        /// One sample per column scanned in CutAgeCoat; an odd count gives a single middle value
        /// for the median.
        /// </summary>
        readonly int[] waistSamples = new int[29];
        /// <summary>
        /// -1 means no coat frame has been cut yet, which forces CutAgeCoat to run.
        /// </summary>
        int coatFrame = -1;
        /// <summary>
        /// The current pose mode; PoseMoved changes it and resets entered when it differs.
        /// </summary>
        string current = "idle";
        internal double BenchSpacing { get { return benchSpacing; } set { benchSpacing = value; } }
        double benchSpacing = 80;
        /// <summary>
        /// Slot 0 is the far leg and slot 1 the near leg; each is created on first use and reused
        /// for every frame.
        /// </summary>
        readonly WalkSurface[] walkSurfaces = new WalkSurface[2];
        internal bool ShelterHeadOnRight { get; set; }
        internal bool WipingEar { get; set; }
        internal bool SharedUmbrella { get; set; }
        internal double UmbrellaPartnerOffset { get; set; }
        internal double UmbrellaYOffset { get; set; }
        internal bool UmbrellaCatOnRight { get; set; }
        public string StoryId { get; set; }
        /// <summary>
        /// Starting gait phase for the walk-in during a corner entry; it has no public getter and
        /// is read only by the corner-drawing methods.
        /// </summary>
        internal double CornerEntryStride { private get; set; }
        /// <summary>
        /// Throws unless the image is a bitmap. Guests take bench seat 1 and the host seat 0 of a
        /// two-seat bench, and the pet starts facing right.
        /// </summary>
        public PetArt(System.Windows.Media.ImageSource image, bool guest) {
            BitmapSource source = image as BitmapSource;
            if (source == null) throw new ArgumentException("桌宠需要位图立绘。", "image");
            portrait = CropInk(source, new Int32Rect(0, 0, source.PixelWidth, source.PixelHeight));
            this.guest = guest; BenchCount = 2; BenchIndex = guest ? 1 : 0; Facing = 1;
            portraitSource = source;
            // High-quality scaling applies to every bitmap drawn by this element, which is shrunk
            // and rotated on most frames.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        }

        /// <summary>
        /// Non-guests default to the hero actor; guests pass a null actor, which leaves PrepareSeat
        /// without seat art.
        /// </summary>
        public void SetPortrait(System.Windows.Media.ImageSource image, bool child) {
            SetPortrait(image, child, guest ? null : "hero");
        }

        public void SetPortrait(System.Windows.Media.ImageSource image, bool child, string actorId) {
            BitmapSource source = image as BitmapSource;
            if (source == null) throw new ArgumentException("桌宠需要位图立绘。", "image");
            // Seat art is rebuilt only when the bitmap, the age, the actor changes or on the first
            // selection, since PrepareSeat can walk over every portrait pixel.
            bool prepareSeat = portraitSource != source || child != this.child || actor != actorId || !selectedPortrait;
            // Cropping runs only for a different bitmap object; the same object passed again is
            // not cropped a second time.
            if (portraitSource != source) { portrait = CropInk(source, new Int32Rect(0, 0, source.PixelWidth, source.PixelHeight)); portraitSource = source; }
            selectedPortrait = true; this.child = child; actor = actorId;
            if (prepareSeat) PrepareSeat();
            InvalidateVisual();
        }

        /// <summary>
        /// Skips the redraw when the prop is unchanged; null or empty means no prop.
        /// </summary>
        public void SceneProp(string value) {
            if (prop == value) return;
            prop = value;
            InvalidateVisual();
        }

        /// <summary>
        /// A NaN distance tells PoseMoved to derive running distance from elapsed time and not to
        /// treat a walk as a taskbar stroll.
        /// </summary>
        public void Pose(string mode, double t, double power) { PoseMoved(mode, t, power, double.NaN); }

        /// <summary>
        /// Distance per time unit for running. Adult at full power: 90 * (.9 + .64) = 138.6; child
        /// at zero power: 72 * (.9 + .07) = 69.84.
        /// </summary>
        internal static double RunningSpeed(double power, bool child) { return RunningStrideLength(child) * (.9 + .64 * power + (child ? .07 : 0)); }
        internal static double RunningStrideLength(bool child) { return child ? 72 : 90; }
        internal static double PageStrideLength(bool child) { return child ? 48 : 60; }
        /// <summary>
        /// Stride for the quiet taskbar stroll; OnRender passes it, divided by the stroll scale, to
        /// DrawStrollingHero.
        /// </summary>
        double QuietStrideLength { get { return child ? 30 : 36; } }
        internal bool InGait { get { return taskbarStroll || current == "run"; } }
        /// <summary>
        /// Records a pose at time t. power is clamped to 0..1, a real distance advances the stroll
        /// or run phase by distance over stride, and t going backwards counts as a restart.
        /// </summary>
        internal void PoseMoved(string mode, double t, double power, double distance) {
            strength = Math.Max(0, Math.Min(1, power));
            bool strolling = mode == "walk" && !double.IsNaN(distance);
            // A stroll continues its phase if already strolling; otherwise it starts at .25, or at
            // runCycle when switching straight from a run. Adult moving 9 units then adds 9 / 36 =
            // .25 of a cycle.
            if (strolling) { if (!taskbarStroll || t < clock) strollCycle = (current == "run" && t >= clock) ? runCycle : .25; strollCycle = (strollCycle + distance / QuietStrideLength) % 1; }
            if (mode == "run") {
                // A run is fresh when the mode changes or the clock went backwards.
                bool fresh = current != mode || t < clock;
                // A fresh run keeps the stroll phase when coming from a stroll; otherwise it
                // starts at 0 for time-driven poses and .18 when a distance is given.
                if (fresh) runCycle = (taskbarStroll && t >= clock) ? strollCycle : double.IsNaN(distance) ? 0 : .18;
                // Time-driven runs move by elapsed time times speed, except on the fresh frame,
                // which moves nothing.
                if (double.IsNaN(distance)) distance = fresh ? 0 : (t - clock) * RunningSpeed(strength, child);
                // Example: adult at power 1 over .1 time units runs 13.86 units, which is 13.86 /
                // 90 = .154 of a cycle.
                runCycle = (runCycle + distance / RunningStrideLength(child)) % 1;
            }
            taskbarStroll = strolling;
            // entered changes only on a mode change, so effects timed from entered keep going
            // while the same mode is repeated.
            if (mode != current) { current = mode; entered = t; }
            // Stored last because the checks above compare t with the previous clock.
            clock = t;
            InvalidateVisual();
        }

        /// <summary>
        /// Brushes, pens and geometries are frozen so they can live in static fields and be shared
        /// by every instance.
        /// </summary>
        static Brush Paint(byte r, byte g, byte b) { SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }
        static Pen Stroke(Brush b, double width) { Pen pen = new Pen(b, width); pen.StartLineCap = pen.EndLineCap = PenLineCap.Round; pen.LineJoin = PenLineJoin.Round; pen.Freeze(); return pen; }
        static Geometry Shape(string path) { Geometry g = Geometry.Parse(path); g.Freeze(); return g; }

        /// <summary>
        /// A 10 by 10 tartan tile of five stripes, repeated in absolute units and turned -18
        /// degrees.
        /// </summary>
        static Brush MakePlaid() {
            DrawingGroup drawing = new DrawingGroup();
            using (DrawingContext d = drawing.Open()) {
                d.DrawRectangle(Paint(233, 200, 156), null, new Rect(0, 0, 10, 10));
                d.DrawRectangle(Paint(108, 89, 76), null, new Rect(2, 0, 1.5, 10));
                d.DrawRectangle(Paint(120, 100, 85), null, new Rect(0, 3, 10, 1.5));
                d.DrawRectangle(Paint(185, 89, 72), null, new Rect(7.2, 0, 1, 10));
                d.DrawRectangle(Paint(243, 229, 213), null, new Rect(0, 8, 10, 1));
            }
            DrawingBrush brush = new DrawingBrush(drawing) { Viewport = new Rect(0, 0, 10, 10), ViewportUnits = BrushMappingMode.Absolute, TileMode = TileMode.Tile, Transform = new RotateTransform(-18) };
            brush.Freeze(); return brush;
        }

        /// <summary>
        /// Splits poses.png into three columns of square cells, crops each to its ink, and for
        /// frames 12 to 21 also builds the reprinted copy used when the frame is drawn mirrored.
        /// </summary>
        static BitmapSource[] ReadAtlas() {
            using (Stream s = typeof(PetArt).Assembly.GetManifestResourceStream("poses.png")) {
                if (s == null) throw new FileNotFoundException("缺少角色动作图集 poses.png");
                BitmapImage image = new BitmapImage();
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = s; image.EndInit(); image.Freeze();
                // The cell side is a third of the width and rows is how many whole cells fit
                // vertically; a 960-pixel wide atlas has 320-pixel cells.
                int cell = image.PixelWidth / 3, rows = image.PixelHeight / cell;
                BitmapSource[] result = new BitmapSource[3 * rows];
                for (int i = 0; i < result.Length; i++) {
                    Int32Rect r = new Int32Rect((i % 3) * cell, (i / 3) * cell, cell, cell);
                    result[i] = CropInk(image, r);
                    // The cast holds because CropInk always returns a CroppedBitmap; PreservePrint
                    // needs its SourceRect.
                    if (i >= 12 && i <= 21) facingPrint[i] = PreservePrint((CroppedBitmap)result[i], r, i);
                }
                return result;
            }
        }

        /// <summary>
        /// Builds a copy of a cropped pose in which the print inside the frame's mark box is
        /// painted over with nearby white cloth and redrawn mirrored across the box, so that when
        /// the whole frame is flipped for left-facing drawing the print still reads as in the
        /// unflipped frame.
        /// </summary>
        static BitmapSource PreservePrint(CroppedBitmap pose, Int32Rect cell, int frame) {
            int mark = frame - 12, width = pose.PixelWidth, height = pose.PixelHeight;
            Int32Rect area = directionMarks[mark];
            // The mark rectangle is in atlas cell coordinates; subtracting the crop origin moves
            // it into the cropped pose's pixels.
            int left = cell.X + area.X - pose.SourceRect.X, top = cell.Y + area.Y - pose.SourceRect.Y, markWidth = area.Width, markHeight = area.Height;
            byte[] source = new byte[width * height * 4];
            new FormatConvertedBitmap(pose, PixelFormats.Bgra32, null, 0).CopyPixels(source, width * 4, 0);
            byte[] result = (byte[])source.Clone();
            bool[] print = new bool[markWidth * markHeight];
            for (int y = 0; y < markHeight; y++) for (int x = 0; x < markWidth; x++) {
                int o = ((top + y) * width + left + x) * 4; int blue = source[o], green = source[o + 1], red = source[o + 2];
                // A red-dominant pixel counts as print only in the box's top-left 16 by 9 corner.
                bool redCorner = x < 16 && y < 9 && red - green > 32 && red - blue > 28;
                // Print pixels are nearly opaque and either bluish or that red corner.
                print[y * markWidth + x] = source[o + 3] >= 160 && (blue - red > 12 || redCorner);
            }
            // The pass covers a one-pixel border round the box as well, so cloth touching the
            // print is repainted too.
            for (int y = -1; y <= markHeight; y++) for (int x = -1; x <= markWidth; x++) {
                int o = ((top + y) * width + left + x) * 4;
                bool covered = x >= 0 && y >= 0 && x < markWidth && y < markHeight && print[y * markWidth + x];
                if (!covered) {
                    // Border and non-print pixels are repainted only when they look like cloth and
                    // have a print pixel among their 8 neighbours.
                    if (!ExposedCloth(source, o)) continue;
                    for (int yy = Math.Max(0, y - 1); yy <= Math.Min(markHeight - 1, y + 1) && !covered; yy++)
                        for (int xx = Math.Max(0, x - 1); xx <= Math.Min(markWidth - 1, x + 1); xx++) if (print[yy * markWidth + xx]) { covered = true; break; }
                    if (!covered) continue;
                }
                // Looks up and down alternately, one row further each step, for the nearest clean
                // white cloth, and copies its three colour bytes while keeping the pixel's alpha.
                for (int step = 1; step <= markHeight; step++) {
                    int above = o - step * width * 4, below = o + step * width * 4;
                    if (WhiteCloth(source, above)) { Buffer.BlockCopy(source, above, result, o, 3); break; }
                    if (WhiteCloth(source, below)) { Buffer.BlockCopy(source, below, result, o, 3); break; }
                }
            }
            for (int x = 0; x < markWidth; x++) {
                // Each column reads its mirror column, shifted by a slant. Example: box width 28,
                // slope .20, column 0 reads column 27 shifted by -27 * .20 = -5.4 rows.
                int mirror = markWidth - 1 - x; double shift = (x - mirror) * directionSlopes[mark];
                for (int y = -2; y < markHeight + 2; y++) {
                    int o = ((top + y) * width + left + x) * 4;
                    if (y >= 0 && y < markHeight && print[y * markWidth + x] || ExposedCloth(source, o)) {
                        // The shifted source row falls between row and row + 1; each weight counts
                        // only when that row is print, so the print blends in over the cloth
                        // without copying cloth.
                        double from = y - shift; int row = (int)Math.Floor(from), next = row + 1;
                        double upper = row >= 0 && row < markHeight && print[row * markWidth + mirror] ? 1 - (from - row) : 0;
                        double lower = next >= 0 && next < markHeight && print[next * markWidth + mirror] ? from - row : 0;
                        if (upper + lower != 0) {
                            int at = ((top + row) * width + left + mirror) * 4;
                            // The lower sample comes from the pixel one row below at, which is why
                            // the weights refer to row and next.
                            for (int channel = 0; channel < 3; channel++) result[o + channel] = (byte)Math.Round(result[o + channel] * (1 - upper - lower) + source[at + channel] * upper + source[at + width * 4 + channel] * lower);
                        }
                    }
                }
            }
            BitmapSource printed = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, result, width * 4); printed.Freeze(); return printed;
        }
        /// <summary>
        /// Near-white, near-opaque pixels with blue and red within 12 of each other.
        /// </summary>
        static bool WhiteCloth(byte[] pixels, int offset) {
            return pixels[offset + 3] > 220 && pixels[offset] > 225 && pixels[offset + 1] > 220 && pixels[offset + 2] > 225 && Math.Abs(pixels[offset] - pixels[offset + 2]) < 12;
        }
        /// <summary>
        /// A looser light-cloth test than WhiteCloth, used for edge pixels that may be repainted.
        /// </summary>
        static bool ExposedCloth(byte[] pixels, int offset) {
            return pixels[offset + 3] > 200 && pixels[offset] > 110 && pixels[offset + 1] > 100 && pixels[offset + 2] > 110 && Math.Abs(pixels[offset] - pixels[offset + 2]) < 65;
        }
        /// <summary>
        /// Crops a cell to the box around pixels with alpha 60 or more plus a 2-pixel margin,
        /// clipped to the cell; a cell with no such pixel is returned whole. The crop is taken from
        /// the original source, not the converted copy.
        /// </summary>
        static BitmapSource CropInk(BitmapSource source, Int32Rect cell) {
            BitmapSource readable = source;
            // Both accepted formats keep alpha as the fourth byte, which is all the scan reads.
            if (readable.Format != PixelFormats.Bgra32 && readable.Format != PixelFormats.Pbgra32) readable = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            byte[] pixels = new byte[cell.Width * cell.Height * 4];
            readable.CopyPixels(cell, pixels, cell.Width * 4, 0);
            int left = cell.Width, top = cell.Height, right = -1, bottom = -1, alpha = 3;
            // alpha starts at byte 3 and steps 4 per pixel, running through the buffer in row
            // order because the stride is exactly width times 4.
            for (int y = 0; y < cell.Height; y++) for (int x = 0; x < cell.Width; x++, alpha += 4) {
                if (pixels[alpha] < 60) continue;
                if (x < left) left = x; if (x > right) right = x; if (y < top) top = y; if (y > bottom) bottom = y;
            }
            if (right >= left) {
                // Example: ink from column 10 to 50 in a 100-wide cell becomes columns 8 to 52.
                left = Math.Max(0, left - 2); top = Math.Max(0, top - 2); right = Math.Min(cell.Width - 1, right + 2); bottom = Math.Min(cell.Height - 1, bottom + 2);
                cell = new Int32Rect(cell.X + left, cell.Y + top, right - left + 1, bottom - top + 1);
            }
            CroppedBitmap result = new CroppedBitmap(source, cell); result.Freeze(); return result;
        }

        /// <summary>
        /// Maps the 180 by 176 canvas onto the element and chooses one drawing path: browser edge,
        /// age change, running hero, strolling hero, selected portrait, or atlas pet.
        /// </summary>
        protected override void OnRender(DrawingContext d) {
            base.OnRender(d);
            // Uniform scale that fits both dimensions. A 360 by 400 element gives min(2, 2.27) =
            // 2.
            double scale = Math.Min(ActualWidth / CanvasWidth, ActualHeight / CanvasHeight);
            // Before layout ActualWidth and ActualHeight are 0, so nothing is drawn.
            if (scale <= 0) return;
            double walkShift = AdultWalking ? WalkOffsetX : 0;
            // Centres horizontally and aligns the canvas bottom with the element bottom: for 360
            // by 400 at scale 2 the offset is (0, 48), plus any walk shift.
            d.PushTransform(new TranslateTransform((ActualWidth - CanvasWidth * scale) / 2 + walkShift, ActualHeight - CanvasHeight * scale));
            d.PushTransform(new ScaleTransform(scale, scale));
            // The edge path returns early, so it must pop both canvas transforms itself.
            if (browserEdge != null && !ageTransition) { DrawBrowserEdge(d); d.Pop(); d.Pop(); return; }
            // The bench slice and the umbrella are drawn first so the figure covers them.
            if (SharedBench) DrawBenchHalf(d);
            if (SharedUmbrella) DrawSharedUmbrella(d);
            // heroArt is true before any portrait is chosen or when the actor is the hero; guests
            // are excluded separately.
            bool heroArt = !selectedPortrait || actor == "hero";
            // Age changes are drawn only for the chosen hero portrait.
            if (selectedPortrait && ageTransition && actor == "hero") DrawAgeTransition(d);
            else if (!guest && current == "run" && heroArt) {
                // Speed lines fade in above power .85; at power 1 their opacity is .15 * 2.2 =
                // .33.
                if (strength > .85) {
                    // Mirrored about the canvas centre line x = 90 for left-facing runs.
                    if (Facing < 0) d.PushTransform(new ScaleTransform(-1, 1, 90, 0));
                    d.PushOpacity((strength - .85) * 2.2); Dash(d); d.Pop();
                    if (Facing < 0) d.Pop();
                }
                DrawRunningHero(d, runCycle, strength, Facing);
                if (!string.IsNullOrEmpty(prop)) DrawStageProp(d, prop, 0, 0, Facing < 0 ? -1 : 1);
            } else if (!guest && taskbarStroll && heroArt) {
                // The stroll is scaled up about the foot point (90, 172), so the feet stay on the
                // floor.
                double grow = child ? 1.11 : 1.08;
                d.PushTransform(new ScaleTransform(grow, grow, 90, 172));
                // The stride is divided by the scale so that, once scaled, one cycle still covers
                // QuietStrideLength on screen.
                DrawStrollingHero(d, 90, Facing, strollCycle, QuietStrideLength / grow);
                d.Pop();
            } else if (selectedPortrait) DrawSelectedPet(d);
            else {
                // Guests draw only their portrait, so the atlas is loaded just for the host.
                if (!guest && atlas == null) atlas = ReadAtlas();
                DrawPet(d);
                if (!string.IsNullOrEmpty(prop)) DrawStageProp(d, prop, 0, 0, 1);
            }
            d.Pop(); d.Pop();
        }

        /// <summary>
        /// Draws this pet's slice of a bench shared by BenchCount seats spaced BenchSpacing apart;
        /// the plank spans all seats and each pet clips to its own part.
        /// </summary>
        void DrawBenchHalf(DrawingContext d) {
            int count = Math.Max(1, BenchCount), index = Math.Max(0, Math.Min(count - 1, BenchIndex));
            // Example with 2 seats 80 apart: seat 0 has its plank from 43 to 217, seat 1 from -37
            // to 137, which are the same plank seen from each seat.
            double spacing = BenchSpacing, plankLeft = 43 - index * spacing, plankWidth = 94 + (count - 1) * spacing;
            // Outer ends are clipped at 40 and 140; inner ends meet half a spacing from centre
            // with .5 of overlap, so seat 0 ends at 130.5.
            double clipLeft = index == 0 ? 40 : 90 - spacing * .5 - .5, clipRight = index == count - 1 ? 140 : 90 + spacing * .5 + .5;
            d.PushClip(new RectangleGeometry(new Rect(clipLeft, 123, clipRight - clipLeft, 51)));
            // Only the end seats draw legs: the first on its left, the last a mirrored leg on its
            // right.
            if (index == 0) d.DrawGeometry(BenchWood, BenchEdge, BenchLeg);
            if (index == count - 1) { d.PushTransform(new ScaleTransform(-1, 1, 90, 0)); d.DrawGeometry(BenchWood, BenchEdge, BenchLeg); d.Pop(); }
            d.DrawRoundedRectangle(BenchWood, BenchEdge, new Rect(plankLeft, 126.5, plankWidth, 7), 2, 2);
            d.DrawRoundedRectangle(BenchTop, null, new Rect(plankLeft + 1, 127, plankWidth - 2, 3), 1, 1);
            d.Pop();
        }

        /// <summary>
        /// Draws the pet from atlas frames chosen by mode, with a small sway, shake or squash per
        /// mode; frame -1 means the portrait.
        /// </summary>
        void DrawPet(DrawingContext d) {
            double x = 90, floor = 174, height = 162, rotate = 0, stretch = 1; int frame = -1;
            // fullAtlas means at least 24 cells; with a smaller atlas the modes that need the
            // later frames fall back to frame 0.
            bool fullAtlas = atlas != null && atlas.Length >= 24, seated = Perched || SharedBench;
            double glide = Math.Sin(clock * 3.3), motionAge = Math.Max(0, clock - entered);
            // An idle pet on a shared bench is drawn as perching.
            string mode = SharedBench && current == "idle" ? "perch" : current;
            switch (mode) {
                case "perch": case "scarf": frame = fullAtlas ? 18 : 0; height = 144; stretch = 1 + .006 * glide; break;
                case "glance": frame = fullAtlas ? (seated ? 19 : 21) : 0; height = seated ? 144 : 159; x += 2 * Math.Sin(motionAge * 4); rotate = 1.8; break;
                case "peek": frame = fullAtlas ? 21 : 0; height = 158; x += 2 * Math.Sin(motionAge * 4); rotate = 2.4; break;
                case "avoid": frame = fullAtlas ? 20 : 0; height = 144; rotate = -3; break;
                case "grab": frame = 1; floor -= 5; rotate = 4 * Math.Sin(clock * 5); stretch = 1.015; break;
                case "panic": frame = 3; floor -= 5; x += 2 * Math.Sin(clock * 29); rotate = 3 * Math.Cos(clock * 17); break;
                case "guard": case "tidy": frame = current == "tidy" && fullAtlas ? 22 : 4; height = 159; rotate = (current == "guard" ? -1 : 1) * Math.Sin(clock * 7) * 2; break;
                case "draw": frame = 5; height = 144; x += 4 * Math.Sin(clock * (7 + strength * 9)); rotate = glide * 3; break;
                case "erase": frame = 10; height = 158; x += 4 * Math.Sin(clock * 23); break;
                case "pat": frame = 6; stretch = 1 - .014 * Math.Abs(Math.Sin(clock * 9)); break;
                case "pant": frame = 7; height = 148; stretch = 1 + .019 * Math.Sin(clock * 8); break;
                case "walk": case "run":
                    bool running = current == "run"; double turn = clock * (running ? 4 + 2.5 * strength : 1.6);
                    // Step runs 0, 1, 2, 1 across each turn, so the middle frame is shown twice
                    // per cycle.
                    int step = (int)(turn * 4) % 4; if (step == 3) step = 1;
                    // Running uses frames 12 to 14 and walking 15 to 17 when the atlas has at
                    // least 18 cells; otherwise frames 2 and 11.
                    frame = atlas != null && atlas.Length >= 18 ? (running ? 12 : 15) + step : running ? 2 : 11;
                    height = running ? 145 : 157; floor -= Math.Abs(Math.Sin(turn * Math.PI)) * (running ? 6 : 2);
                    // Frame 13 is shrunk to 88% and raised 14 units.
                    if (frame == 13) { height *= .88; floor -= 14; }
                    rotate = (running ? 1.9 : 1) * Math.Sin(turn * 2 * Math.PI);
                    break;
                default: stretch = 1 + .006 * glide; break;
            }
            // Guests always show the portrait at height 149; sitting frames 0 and 18 to 20 are
            // lifted 7 units.
            if (guest) { frame = -1; height = 149; } else if (frame == 0 || frame >= 18 && frame <= 20) floor -= 7;
            BitmapSource image = frame < 0 ? portrait : atlas[frame];
            d.PushTransform(new TranslateTransform(x - 90, floor - 174));
            d.PushTransform(new RotateTransform(rotate, 90, 135));
            d.PushTransform(new ScaleTransform(1, stretch, 90, 174));
            // Avoid mirrors when facing right; glance, scarf, walk and run mirror when facing
            // left.
            bool mirrored = !guest && (current == "avoid" && Facing >= 0 || (current == "glance" || current == "scarf" || current == "walk" || current == "run") && Facing < 0);
            // Reprinted frames exist only for 12 to 21; other mirrored frames are plainly flipped.
            if (mirrored && frame >= 0 && frame < facingPrint.Length && facingPrint[frame] != null) image = facingPrint[frame];
            if (mirrored) d.PushTransform(new ScaleTransform(-1, 1, 90, 0));
            if (current == "draw" && !guest) DrawLines(d);
            if (current == "run" && !guest) Dash(d);
            double width = height * image.PixelWidth / image.PixelHeight;
            // Wide frames are capped at 172 units and their height is cut to keep the aspect.
            if (width > 172) { height *= 172 / width; width = 172; }
            d.DrawImage(image, new Rect(90 - width / 2, 174 - height, width, height));
            if (current == "scarf" && !guest) {
                // The scarf slides in over the first third of a time unit after the mode starts.
                double reveal = Math.Min(1, motionAge * 3);
                d.PushOpacity(reveal); d.PushTransform(new TranslateTransform((1 - reveal) * 14, 8 + (1 - reveal) * -2));
                d.DrawGeometry(Plaid, Fine, ScarfTail); d.DrawGeometry(Plaid, Fine, ScarfFold);
                for (int i = 0; i < 4; i++) Line(d, Fine, 122 + i * 2, 108 - i * 1.7, 125 + i * 2, 113 - i * 1.7);
                d.Pop(); d.Pop();
            }
            if (current == "panic") Tremble(d);
            if (current == "tidy") Glint(d, 112, 29 + 2 * glide, 1);
            if (mirrored) d.Pop();
            d.Pop(); d.Pop(); d.Pop();
        }

        static void Line(DrawingContext d, Pen pen, double x1, double y1, double x2, double y2) { d.DrawLine(pen, new Point(x1, y1), new Point(x2, y2)); }

        /// <summary>
        /// Drawing strokes fanned to the left of the figure: 2 at zero power up to 13 at full
        /// power, each an ivory backing under an ink or gold line.
        /// </summary>
        void DrawLines(DrawingContext d) {
            for (int count = 2 + (int)Math.Round(strength * 11), i = 0; i < count; i++) {
                double angle = ((double)i / Math.Max(1, count - 1) - .5) * 1.6, wobble = 2 * Math.Sin(clock * 10 + i * .9);
                // Start and length vary with i through the remainders of i * 7 by 15 and i * 3 by
                // 12, which spreads the strokes without random numbers.
                double originX = 99 + wobble, originY = 102, start = 33 + i * 7 % 15, length = 9 + strength * (8 + i * 3 % 12);
                double dx = -Math.Cos(angle), dy = Math.Sin(angle) * 1.35;
                double x1 = originX + dx * start, y1 = originY + dy * start, x2 = originX + dx * (start + length), y2 = originY + dy * (start + length);
                Line(d, BackLine, x1, y1, x2, y2);
                Line(d, i % 3 == 0 ? GoldLine : Fine, x1, y1, x2, y2);
            }
        }

        /// <summary>
        /// Three speed lines that drift with runCycle and wrap every 12 units.
        /// </summary>
        void Dash(DrawingContext d) {
            for (int i = 0; i < 3; i++) {
                double drift = (runCycle * 48 + i * 5) % 12, x = 16 + drift + i * (i == 1 ? -5 : 2), y = 108 + i * 11;
                Line(d, BackLine, x, y, x + 11 + i * 3, y - 2);
                Line(d, BlueLine, x, y, x + 11 + i * 3, y - 2);
            }
        }

        /// <summary>
        /// Two pairs of gold marks on both sides of the figure, the upper ones shaking with the
        /// clock.
        /// </summary>
        void Tremble(DrawingContext d) {
            double shake = Math.Sin(clock * 17);
            for (int side = -1; side <= 1; side += 2) {
                double x = 90 + side * 50;
                Line(d, GoldLine, x, 53 + shake, x + side * 8, 46 + shake);
                Line(d, GoldLine, x + side * 2, 58, x + side * 13, 56);
            }
        }

        /// <summary>
        /// Draws the spark shape centred at (x, y), with radius scaling its 4-unit size.
        /// </summary>
        static void Glint(DrawingContext d, double x, double y, double radius) {
            d.PushTransform(new TranslateTransform(x, y)); d.PushTransform(new ScaleTransform(radius, radius));
            d.DrawGeometry(Cream, Fine, Spark); d.Pop(); d.Pop();
        }

        static RectangleGeometry EdgeClip(double x, double y, double w, double h) { RectangleGeometry clip = new RectangleGeometry(new Rect(x, y, w, h)); clip.Freeze(); return clip; }
        /// <summary>
        /// Alpha 1 of 255 makes it all but invisible, while WPF hit testing still counts areas
        /// filled with a non-null brush.
        /// </summary>
        static Brush MakeEdgeHandle() { SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(1, 255, 246, 230)); brush.Freeze(); return brush; }

        /// <summary>
        /// Stores browser-edge state with progress clamped to 0..1, and skips the redraw when
        /// nothing changed.
        /// </summary>
        internal void SetBrowserEdge(string edge, string motion, double progress, int direction, bool reacting) {
            double phase = Math.Max(0, Math.Min(1, progress));
            if (browserEdge == edge && edgeMotion == motion && edgePhase == phase && edgeDirection == direction && edgeReacting == reacting) return;
            browserEdge = edge; edgeMotion = motion; edgePhase = phase; edgeDirection = direction; edgeReacting = reacting;
            InvalidateVisual();
        }
        /// <summary>
        /// Clears the edge so OnRender goes back to the normal paths.
        /// </summary>
        internal void ClearBrowserEdge() {
            if (browserEdge == null) return;
            browserEdge = edgeMotion = null;
            InvalidateVisual();
        }
        /// <summary>
        /// Same smoothstep as AgeEase, used for the edge animations.
        /// </summary>
        static double EdgeEase(double from, double until, double value) { double k = Math.Max(0, Math.Min(1, (value - from) / (until - from))); return k * k * (3 - 2 * k); }

        /// <summary>
        /// Chooses the browser-edge drawing from browserEdge and edgeMotion; every branch works
        /// from edgePhase.
        /// </summary>
        void DrawBrowserEdge(DrawingContext d) {
            // beat runs one full sine cycle over the motion's progress.
            double p = edgePhase, beat = Math.Sin(2 * Math.PI * p);
            // The top-edge drawing is clipped below y 20.
            if (browserEdge == "top") { d.PushClip(BelowToolbar); DrawEdgeTop(d, beat); d.Pop(); return; }
            if (browserEdge == "left" || browserEdge == "right") {
                int inside = browserEdge == "left" ? 1 : -1;
                // peek reveals over .18..88, shy hides (the child over .17..67, the adult over
                // .53..1), rest stays hidden and every other motion is fully shown.
                double reveal = edgeMotion == "peek" ? EdgeEase(.18, .88, p) : edgeMotion == "shy" ? (child ? 1 - EdgeEase(.17, .67, p) : 1 - EdgeEase(.53, 1, p)) : edgeMotion == "rest" ? 0 : 1;
                DrawEdgePeek(d, inside, reveal, edgeMotion == "brace" ? Math.Sin(p * Math.PI) : 0);
                return;
            }
            if (edgeMotion == "corner") { DrawEdgeCorner(d, p); return; }
            if (edgeMotion == "returnWalk") { DrawCornerReturn(d, p); return; }
            LoadActionArt();
            // Heights for the bottom-edge poses, child smaller.
            double height = child ? 129 : 148; int dir = edgeDirection < 0 ? -1 : 1;
            if (edgeMotion == "walk") { DrawStrollingHero(d, 90, dir, p, PageStrideLength(child)); return; }
            // The crouch deepens over the first 1 / 1.6 of progress and then holds.
            if (edgeMotion == "brace") { double dip = Math.Sin(Math.Min(1, p * 1.6) * Math.PI / 2); DrawEdgeCrouch(d, height, dip); return; }
            if (edgeMotion == "tidy") { DrawGestureFrame(d, 6, height - 3, 90, 172, false); return; }
            // Default pose: frame 21 swaying once across progress about the foot point, flipped
            // when facing right.
            d.PushTransform(new RotateTransform(dir * (child ? 5 : 2) * Math.Sin(Math.PI * p), 90, 167));
            DrawGestureFrame(d, 21, height, 90, 172, dir > 0);
            d.Pop();
        }

        /// <summary>
        /// Draws a paper fold behind the figure and then frame 18 crouched. Example: adult height
        /// 148 with dip 1 gives 123.6 tall, waist at y 136.2, half width 27.2.
        /// </summary>
        void DrawEdgeCrouch(DrawingContext d, double height, double dip) {
            double crouched = height * (.88 - .045 * dip), waistY = 172 - crouched * (child ? .24 : .29), half = crouched * .22;
            StreamGeometry fold = new StreamGeometry();
            using (StreamGeometryContext g = fold.Open()) {
                g.BeginFigure(new Point(90 - half - 11, 172), true, true);
                g.QuadraticBezierTo(new Point(90 - half - 2, 161), new Point(90 - half, waistY), true, true);
                g.LineTo(new Point(90 + half, waistY), true, false);
                g.QuadraticBezierTo(new Point(90 + half - 1, 162), new Point(90 + half + 6, 172), true, true);
            }
            d.DrawGeometry(EdgePaper, FoldInk, fold);
            DrawGestureFrame(d, 18, crouched, 90, 172, false);
        }

        /// <summary>
        /// Maps the unit square onto dest and clips with cut, so cut geometries are written as
        /// fractions of the image.
        /// </summary>
        static void DrawEdgeCut(DrawingContext d, BitmapSource image, Geometry cut, Rect dest) {
            d.PushTransform(new TranslateTransform(dest.X, dest.Y)); d.PushTransform(new ScaleTransform(dest.Width, dest.Height));
            d.PushClip(cut); d.DrawImage(image, new Rect(0, 0, 1, 1)); d.Pop(); d.Pop(); d.Pop();
        }

        /// <summary>
        /// Adult corner entry: walks in from the side for progress below .62, then peeks from
        /// behind the edge and slides out.
        /// </summary>
        void DrawEdgeCorner(DrawingContext d, double p) {
            LoadActionArt();
            int outwards = edgeDirection < 0 ? -1 : 1, inside = -outwards;
            if (child) { DrawChildCorner(d, p, outwards); return; }
            if (p < .62) {
                // x moves from 40 units inside the corner to 57 units past centre as the walk
                // eases over .12..89.
                double walked = EdgeEase(.12, .89, p), x = 90 + inside * (40 - 97 * walked);
                d.PushClip(inside > 0 ? FromLeft : FromRight);
                d.PushTransform(new RotateTransform(outwards * 6 * Math.Sin(Math.PI * walked), x, 160));
                double stride = PageStrideLength(false);
                // Gait phase starts at CornerEntryStride and advances by distance over stride, so
                // the feet match the 97 units covered.
                DrawStrollingHero(d, x, outwards, (CornerEntryStride + 97 * walked / stride) % 1, stride);
                d.Pop(); d.Pop();
                return;
            }
            // The peek starts partly hidden and slides out by .83; at progress .62 it is still
            // about 16 units behind the edge.
            DrawCornerPeek(d, inside, 0, 26 * (1 - EdgeEase(.47, .83, p)));
        }

        /// <summary>
        /// Edge peek pushed sideways out of view by behindEdge, clipped to the inner half of the
        /// canvas.
        /// </summary>
        void DrawCornerPeek(DrawingContext d, int inside, double reveal, double behindEdge) {
            d.PushClip(inside > 0 ? FromLeft : FromRight);
            d.PushTransform(new TranslateTransform(-inside * behindEdge, 0));
            DrawEdgePeek(d, inside, reveal, 0);
            d.Pop(); d.Pop();
        }

        /// <summary>
        /// Return from the corner: for progress below .28 the peek slides back, then the figure
        /// walks out from behind the edge.
        /// </summary>
        void DrawCornerReturn(DrawingContext d, double p) {
            int inside = edgeDirection < 0 ? -1 : 1;
            if (p < .28) { double back = EdgeEase(0, .28, p); DrawCornerPeek(d, inside, 1 - back, 40 * back); return; }
            // Travel eases to 74 units at t = 1; at progress .28, t is about .242 and travel about
            // 9.9.
            double t = (p - .05) / .95, travel = 74 * t * t * (2.68 - 1.68 * t), stride = PageStrideLength(child);
            // The constant offset sets the gait phase for where the walk starts.
            double phase = (2.25 + (travel - 40 - 34) / stride) % 1;
            d.PushClip(inside > 0 ? FromLeft : FromRight);
            d.PushTransform(new TranslateTransform(inside * (travel - 34), 0));
            DrawStrollingHero(d, 90, inside, phase, stride);
            d.Pop(); d.Pop();
        }

        /// <summary>
        /// Child corner entry: a short step, a drop below the floor, a paper fold that opens and
        /// closes, then the peek rising back up.
        /// </summary>
        void DrawChildCorner(DrawingContext d, double p, int outwards) {
            int inside = -outwards;
            double step = EdgeEase(.08, .43, p), drop = EdgeEase(.42, .77, p), fold = EdgeEase(.19, .58, p) * (1 - EdgeEase(.68, .95, p));
            if (p < .77) {
                double stride = PageStrideLength(true), x = 90 + inside * (40 - 2 * step);
                d.PushClip(inside < 0 ? RightCornerFloor : LeftCornerFloor);
                d.PushTransform(new TranslateTransform(0, 117 * drop));
                // step is passed as tuck, so the legs fold as the child steps.
                DrawStrollingHero(d, x, outwards, (CornerEntryStride + 2 * step / stride) % 1, stride, step);
                d.Pop(); d.Pop();
            }
            if (p >= .66) {
                double rise = EdgeEase(.66, .99, p);
                // The floor clip is needed only while the peek is still rising from below.
                if (rise < 1) d.PushClip(inside < 0 ? RightCornerFloor : LeftCornerFloor);
                d.PushTransform(new TranslateTransform(0, 135 * (1 - rise)));
                DrawEdgePeek(d, inside, .6 + .4 * rise, 0);
                d.Pop();
                if (rise < 1) d.Pop();
            }
            if (fold > 0) {
                // The fold is scaled from the foot point and mirrored by inside.
                d.PushTransform(new TranslateTransform(90, 172)); d.PushTransform(new ScaleTransform(inside * fold, fold));
                d.DrawGeometry(EdgePaper, ChildCornerLine, ChildCornerFold); d.DrawGeometry(CurlShade, null, ChildCornerCurl);
                d.Pop(); d.Pop();
            }
        }

        /// <summary>
        /// Draws the portrait leaning in from a side edge, tilted about a body pivot so the neck
        /// meets the edge; grab lowers it by up to 2 units.
        /// </summary>
        void DrawEdgePeek(DrawingContext d, int inside, double reveal, double grab) {
            d.PushClip(inside > 0 ? FromLeft : FromRight);
            d.DrawRoundedRectangle(EdgeHandle, null, new Rect(inside > 0 ? 90 : 76, 70, 14, 35), 3, 3);
            double height = child ? 149 : 164, width = height * portrait.PixelWidth / portrait.PixelHeight;
            // tilt is in degrees: 16 to 22 for the adult and 18 to 24 for the child. turn is the
            // same angle in radians.
            double neck = child ? .245 : .175, pivot = child ? .72 : .61, tilt = inside * ((child ? 18 : 16) + 6 * reveal), turn = Math.Abs(tilt) * Math.PI / 180;
            // After the rotation below, the neck point ends at x = 90 + inside * width * (.055 +
            // .22 * reveal), so reveal slides the head further in.
            double x = 90 + inside * (width * (.055 + .22 * reveal) - (pivot - neck) * height * Math.Sin(turn));
            // Chosen so the neck point lands at y 77 minus 2 * grab after the rotation about the
            // pivot.
            double top = 77 - height * (pivot - (pivot - neck) * Math.Cos(turn)) - grab * 2;
            d.PushTransform(new RotateTransform(tilt, x, top + pivot * height));
            // The tidy motion shows atlas frame 6 instead of the portrait.
            if (edgeMotion == "tidy") {
                LoadActionArt();
                double tidyHeight = child ? height * .93 : height, tidyWidth = tidyHeight * atlas[6].PixelWidth / atlas[6].PixelHeight;
                d.DrawImage(atlas[6], new Rect(x - tidyWidth / 2 + inside * 8, top, tidyWidth, tidyHeight));
            } else {
                // A shy peek blinks once, between phase .04 and .15.
                bool blink = edgeMotion == "shy" && edgePhase > .04 && edgePhase < .15;
                d.DrawImage(blink ? ClosedEyes() : portrait, new Rect(x - width / 2, top, width, height));
            }
            d.Pop(); d.Pop();
        }

        /// <summary>
        /// Builds and caches a closed-eye copy of the portrait by squeezing the rows around each
        /// eye towards a curved lid line and darkening that line; the eye positions are fixed pixel
        /// spots for the child and the adult art.
        /// </summary>
        BitmapSource ClosedEyes() {
            if (edgeBlinkSource == portrait) return edgeBlink;
            FormatConvertedBitmap converted = new FormatConvertedBitmap(portrait, PixelFormats.Bgra32, null, 0);
            int width = converted.PixelWidth, height = converted.PixelHeight;
            byte[] source = new byte[width * height * 4]; converted.CopyPixels(source, width * 4, 0);
            byte[] result = (byte[])source.Clone();
            for (int eye = 0; eye < 2; eye++) {
                double centerX = child ? (eye == 0 ? 123 : 221) : (eye == 0 ? 82 : 147);
                double centerY = child ? (eye == 0 ? 219 : 215) : (eye == 0 ? 138 : 136);
                double halfWidth = child ? (eye == 0 ? 31 : 35) : (eye == 0 ? 19 : 25);
                double reach = child ? 29 : 22;
                for (int x = (int)(centerX - 1.5 * halfWidth); x <= centerX + 1.5 * halfWidth; x++) {
                    // The lid is a parabola under the eye centre; closed is .045 at the centre and
                    // rises to 1 once |across| reaches 1.5, so the squeeze fades out sideways.
                    double across = (x - centerX) / halfWidth, lid = centerY + 2 + 3 * across * across, closed = .045 + .955 * EdgeEase(.78, 1.5, Math.Abs(across));
                    for (int y = (int)(lid - 1.72 * reach); y <= lid + 1.72 * reach; y++) {
                        double offset = (y - lid) / reach, distance = Math.Abs(offset);
                        if (distance >= 1.72) continue;
                        // Rows within closed of the lid are filled from the whole first reach of
                        // the eye, squeezing it flat; farther rows map linearly so that at 1.72
                        // reaches the picture is unchanged and joins the rest.
                        double pulled = distance < closed ? distance / closed : 1 + (distance - closed) * .72 / (1.72 - closed);
                        double sourceY = lid + Math.Sign(offset) * pulled * reach; int row = (int)sourceY;
                        int from = (row * width + x) * 4, to = (y * width + x) * 4; double fraction = sourceY - row;
                        // Linear blend of source rows row and row + 1 over all four channels.
                        for (int channel = 0; channel < 4; channel++) result[to + channel] = (byte)Math.Round(source[from + channel] * (1 - fraction) + source[from + width * 4 + channel] * fraction);
                        // The lash line darkens towards grey 45 at the lid, fading over 2.3 rows
                        // and narrowing towards the eye corners.
                        double lash = (1 - EdgeEase(.7, 2.3, Math.Abs(y - lid))) * (1 - EdgeEase(.67, .94, Math.Abs(across)));
                        if (lash > 0) for (int channel = 0; channel < 3; channel++) result[to + channel] = (byte)Math.Round(result[to + channel] * (1 - lash) + 45 * lash);
                    }
                }
            }
            edgeBlink = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, result, width * 4);
            // The source is recorded after the bitmap is built, so the cache is reused until the
            // portrait object changes.
            edgeBlink.Freeze(); edgeBlinkSource = portrait;
            return edgeBlink;
        }

        /// <summary>
        /// A lone child on the top edge: a paper bookmark with the child cut from atlas frame 18 in
        /// layers, body, head, lip, palm and a turning forearm, so the lip can cover the body.
        /// </summary>
        void DrawChildBookmark(DrawingContext d, double beat) {
            double look = edgeMotion == "look" ? Math.Sin(Math.PI * edgePhase) : 0, brace = edgeMotion == "brace" ? Math.Sin(Math.PI * edgePhase) : 0, tidy = edgeMotion == "tidy" ? Math.Sin(Math.PI * edgePhase) : 0;
            double nod = look * (.62 + .38 * Math.Cos(3 * Math.PI * edgePhase)) + .12 * beat;
            d.DrawGeometry(EdgePaper, FoldInk, ChildBookmark);
            d.DrawGeometry(null, FoldInk, ChildBookmarkCrease);
            BitmapSource rest = atlas[18];
            // The resting frame is drawn 90 units tall, keeping its aspect.
            double restWidth = 90.0 * rest.PixelWidth / rest.PixelHeight;
            Rect body = new Rect(90 - restWidth / 2, 38.01, restWidth, 90);
            d.PushTransform(new ScaleTransform(1, 1 - .075 * brace, 90, 102));
            DrawEdgeCut(d, rest, RestingJacket, body);
            // The neck sits 35.55 units below the body top and the head turns about it.
            double neckY = body.Y + 35.55, headHeight = 96, headWidth = headHeight * portrait.PixelWidth / portrait.PixelHeight;
            Rect head = new Rect(90 - headWidth / 2, neckY - .51 * headHeight, headWidth, headHeight);
            d.PushTransform(new RotateTransform(2 * nod + 7 * look - 4 * brace - 4 * tidy, 90, neckY));
            d.PushTransform(new ScaleTransform(1, 1 - .045 * nod, 90, neckY));
            // Blinks once while looking and once near the end of sitting.
            bool blink = edgeMotion == "look" && edgePhase > .32 && edgePhase < .4 || edgeMotion == "sit" && edgePhase > .9 && edgePhase < .94;
            DrawEdgeCut(d, blink ? ClosedEyes() : portrait, ChildHead, head);
            d.Pop(); d.Pop(); d.Pop();
            d.DrawGeometry(EdgePaper, FoldInk, ChildBookmarkLip);
            DrawEdgeCut(d, rest, RestingPalm, body);
            // While looking the forearm swings around -112 degrees; tidying adds -151.
            double wave = look * (-112 + 11 * Math.Sin(6 * Math.PI * edgePhase)) - 151 * tidy, elbowY = body.Y + 54.18;
            d.PushTransform(new TranslateTransform(0, (102 - elbowY) * .075 * brace));
            d.PushTransform(new RotateTransform(wave, body.X + .78 * restWidth, elbowY));
            DrawEdgeCut(d, rest, WavingForearm, body);
            d.Pop(); d.Pop();
        }

        /// <summary>
        /// Draws an adult, a pair or a guest sitting on the top edge: a paper ledge, knees, then
        /// the upper body or tidy frame, all swaying together.
        /// </summary>
        void DrawEdgeTop(DrawingContext d, double beat) {
            LoadActionArt();
            // Pairs and guests use the wider ledge mirrored by direction; a lone child goes to
            // DrawChildBookmark.
            bool paired = edgeMotion == "sitPair" || SharedBench || guest, tidying = edgeMotion == "tidy";
            double lean = edgeMotion == "look" || tidying ? Math.Sin(Math.PI * edgePhase) : edgeReacting && paired ? .22 : 0;
            double brace = edgeMotion == "brace" ? Math.Sin(Math.PI * edgePhase) : 0;
            if (child && !paired) { DrawChildBookmark(d, beat); return; }
            double ledge = child ? 78 : 87, upper = child ? 56 : 64;
            d.PushTransform(new TranslateTransform(90, ledge));
            int dir = edgeDirection < 0 ? -1 : 1;
            d.PushTransform(new ScaleTransform(paired ? dir : 1, 1));
            StreamGeometry fold = new StreamGeometry();
            // top = 20 - ledge puts the ledge's back edge at canvas y 20, the same line as the
            // BelowToolbar clip.
            double left = -34, right = paired ? 47 : 32, top = 20 - ledge;
            using (StreamGeometryContext g = fold.Open()) {
                g.BeginFigure(new Point(left - 2, top), true, true);
                g.LineTo(new Point(left + 3, top + 1), true, true);
                g.LineTo(new Point(left + 8, -2), true, true);
                g.LineTo(new Point(right, 0), true, true);
                g.LineTo(new Point(right - 1, 4), true, true);
                g.LineTo(new Point(left + 4, 4), true, true);
                g.QuadraticBezierTo(new Point(left, 4), new Point(left, 0), true, true);
            }
            d.DrawGeometry(EdgePaper, FoldInk, fold);
            Line(d, FoldInk, left + 2, .1, right, .1);
            d.Pop(); d.Pop();
            // Canvas units per source pixel, set so the waist row lands upper units above the
            // ledge. Example: upper 64, a 1000-pixel portrait and waist .649 give about .0986.
            // Without seat art (no actor or an unknown one) the whole portrait sits there, as the cat does.
            BitmapSource sitter = seatUpper ?? portrait;
            // Cat and unknown actors have no seat art, so scale uses the full portrait height and
            // width follows the same scale.
            double scale = upper / (portrait.PixelHeight * (seatUpper == null ? 1 : waist)), width = portrait.PixelWidth * scale;
            // The hero child's knees sit slightly right of centre, matching kneeCenter in
            // DrawSeatedAge.
            double kneeX = 90 + (child && actor == "hero" ? .039 * width : 0), kneeHeight = child ? 26 : 30, kneeWidth = kneeHeight * knees.PixelWidth / knees.PixelHeight;
            d.PushTransform(new RotateTransform((child ? 4 : 1.8) * beat - 5 * lean + 7 * brace, kneeX, ledge));
            d.DrawImage(knees, new Rect(kneeX - kneeWidth / 2, ledge - 4, kneeWidth, kneeHeight));
            d.Pop();
            d.PushTransform(new RotateTransform((guest ? 3 : 8) * lean - 5 * brace + (guest ? -.6 : .6) * beat, 90, ledge));
            if (tidying && !guest) {
                BitmapSource tidy = atlas[6];
                // .627 of the tidy frame's height lies above the ledge; the clip keeps y 20 to one
                // unit below the ledge.
                double tidyHeight = upper / .627, tidyWidth = tidyHeight * tidy.PixelWidth / tidy.PixelHeight;
                d.PushClip(new RectangleGeometry(new Rect(0, 20, CanvasWidth, ledge - 19)));
                d.DrawImage(tidy, new Rect(90 - tidyWidth / 2, ledge - upper, tidyWidth, tidyHeight));
                d.Pop();
            } else d.DrawImage(sitter, new Rect(90 - width / 2, ledge - upper, width, sitter.PixelHeight * scale));
            d.Pop();
        }

        /// <summary>
        /// Describes where the figure was drawn so PropPoint can place props; for action frames the
        /// width comes from that frame and is capped at 162 as in DrawGestureFrame.
        /// </summary>
        PropFigure FigureForProps(double width, double height, bool sit, double topBody, double chair, int action, int side) {
            if (action >= 0) {
                LoadActionArt();
                width = height * atlas[action].PixelWidth / atlas[action].PixelHeight;
                if (width > 162) { height *= 162 / width; width = 162; }
            }
            // Flipped only for walk or run action frames facing left, the same case in which
            // DrawGesture flips.
            return new PropFigure { Bounds = new Rect(90 - width / 2, 173 - height, width, height), Seated = sit, TopBody = topBody, Chair = chair, Action = action, Side = side, Flipped = side < 0 && (current == "walk" || current == "run") && action >= 0 };
        }

        /// <summary>
        /// Turns a point in source fractions into canvas coordinates by the same mapping used to
        /// draw the figure: seated, grounded surprise, mirrored, or the child two-band layout.
        /// </summary>
        Point PropPoint(PropFigure f, double x, double y) {
            if (f.Seated) return SeatedPoint(x, y, f.TopBody, 90, f.Chair);
            if (f.Action == 3 && current == "surprise") return GroundedSurprisePoint(f.Bounds.Height, 90, 173, x, y);
            if (f.Flipped) x = 1 - x;
            if (f.Action >= 0 && child) {
                double row = f.Action == 3 ? .39 : .4;
                // Child action frames are drawn in two bands, so the prop point follows: with row
                // .4, source y .2 maps to .2 * .49 / .4 = .245.
                y = y < row ? y * (row + .09) / row : row + .09 + (y - row) * (1 - row - .09) / (1 - row);
            }
            return new Point(f.Bounds.X + f.Bounds.Width * x, f.Bounds.Y + f.Bounds.Height * y);
        }

        /// <summary>
        /// The hand position, as fractions of the source image, for each actor, child or adult,
        /// pose and side; unknown actors use (.5, .55).
        /// </summary>
        Point HandSource(PropFigure f) {
            bool outside = f.Side > 0; double x = .5, y = .55;
            switch (actor) {
                case "hero":
                    if (f.Action >= 15 && f.Action <= 17) { x = .49; y = .565; break; }
                    if (f.Action == 3) { x = outside ? .84 : .16; y = .375; break; }
                    // Seated heroes, and the adult hero in the goggles story, always use the inner
                    // hand.
                    if (f.Seated || StoryId == "goggles" && !child) outside = false;
                    x = outside ? (child ? .728 : .748) : (child ? .213 : .109);
                    y = outside ? (child ? .81 : .671) : (child ? .558 : .383);
                    break;
                case "glasses": x = child ? (outside ? .595 : .365) : .257; y = child ? .555 : .323; break;
                case "goggles": x = child ? .846 : .76; y = child ? .41 : .282; break;
                case "ponytail": x = child ? .175 : .4; y = child ? .544 : .446; break;
                case "chestnut": x = child ? .545 : .37; y = child ? .602 : .36; break;
                case "hao": x = child ? .446 : .347; y = child ? .508 : .314; break;
                case "scarf": x = child ? .41 : .36; y = child ? .519 : .396; break;
                case "cookie": x = child ? (outside ? .91 : .1) : .49; y = child ? .46 : .295; break;
                case "book": x = child ? .16 : .101; y = child ? .66 : .398; break;
            }
            return new Point(x, y);
        }

        /// <summary>
        /// -1 for a hand left of the centre line, 1 otherwise.
        /// </summary>
        static int Outer(Point hand) { return hand.X < 90 ? -1 : 1; }

        /// <summary>
        /// Draws the thumb shape at the hand, mirrored when side is -1.
        /// </summary>
        static void DrawThumb(DrawingContext d, Point hand, int side) {
            d.PushTransform(new TranslateTransform(hand.X, hand.Y)); d.PushTransform(new ScaleTransform(side, 1));
            d.DrawGeometry(PropSkin, FingerEdge, Thumb); d.Pop(); d.Pop();
        }

        /// <summary>
        /// Redraws the skin round the hand over the prop so the fingers stay in front. Action
        /// frames get a drawn thumb; portraits get a cached patch cut from the portrait itself.
        /// </summary>
        void RestoreFingers(DrawingContext d, PropFigure figure, Point source, Point hand, int side) {
            if (figure.Action >= 0) { DrawThumb(d, hand, side); return; }
            if (gripPicture != portrait || gripSource != source) {
                gripPicture = portrait; gripSource = source;
                int width = portrait.PixelWidth, height = portrait.PixelHeight, centerX = (int)(width * source.X), centerY = (int)(height * source.Y);
                // Patch radius is at least 6 pixels: 2.3% of portrait height for adults, 3% for
                // children, so 23 for a 1000-pixel portrait.
                int radius = Math.Max(6, (int)(height * (child ? .03 : .023)));
                Int32Rect area = new Int32Rect(Math.Max(0, centerX - radius), Math.Max(0, centerY - radius), radius * 2 + 1, radius * 2 + 1);
                // Clipped only at the right and bottom; the left and top were clamped above.
                area.Width = Math.Min(area.Width, width - area.X); area.Height = Math.Min(area.Height, height - area.Y);
                byte[] pixels = new byte[area.Width * area.Height * 4];
                new FormatConvertedBitmap(portrait, PixelFormats.Bgra32, null, 0).CopyPixels(area, pixels, area.Width * 4, 0);
                bool[] skin = new bool[area.Width * area.Height];
                for (int y = 0; y < area.Height; y++) for (int x = 0; x < area.Width; x++) {
                    int o = (y * area.Width + x) * 4; int blue = pixels[o], green = pixels[o + 1], red = pixels[o + 2];
                    double u = (double)(x + area.X - centerX) / radius, v = (double)(y + area.Y - centerY) / radius;
                    // A pixel counts as skin inside the circle when it is visible with red at
                    // least 100 and above blue by 23 and green by 8; each hit marks its 3 by 3
                    // neighbours.
                    if (u * u + v * v <= 1 && red >= 100 && red - blue >= 23 && red - green >= 8 && pixels[o + 3] > 0)
                        for (int yy = Math.Max(0, y - 1); yy <= Math.Min(y + 1, area.Height - 1); yy++) for (int xx = Math.Max(0, x - 1); xx <= Math.Min(x + 1, area.Width - 1); xx++) skin[yy * area.Width + xx] = true;
                }
                for (int i = 0; i < skin.Length; i++) if (!skin[i]) pixels[i * 4 + 3] = 0;
                gripInk = BitmapSource.Create(area.Width, area.Height, 96, 96, PixelFormats.Bgra32, null, pixels, area.Width * 4); gripInk.Freeze();
                // Kept as fractions of the portrait so PropPoint can place the patch for any
                // figure size.
                gripBounds = new Rect((double)area.X / width, (double)area.Y / height, (double)area.Width / width, (double)area.Height / height);
            }
            Point topLeft = PropPoint(figure, gripBounds.Left, gripBounds.Top), bottomRight = PropPoint(figure, gripBounds.Right, gripBounds.Bottom);
            d.DrawImage(gripInk, new Rect(topLeft, bottomRight));
        }

        /// <summary>
        /// Places the worn scarf at the neck point for the pose, child or adult.
        /// </summary>
        void DrawWornScarf(DrawingContext d, PropFigure f) {
            Point neck = f.Action == 3 ? PropPoint(f, .52, .348) : PropPoint(f, child ? .503 : .516, child ? .519 : .335);
            DrawScarfAt(d, neck, child ? .78 : .83);
        }

        /// <summary>
        /// The tail goes under the wrap, with four fringe strokes between them.
        /// </summary>
        static void DrawScarfAt(DrawingContext d, Point neck, double size) {
            d.PushTransform(new TranslateTransform(neck.X, neck.Y)); d.PushTransform(new ScaleTransform(size, size));
            d.DrawGeometry(Plaid, Detail, NeckTail);
            for (int i = 0; i < 4; i++) Line(d, Detail, -19 + i * 1.5, 18.5 + i * .65, -20.5 + i * 1.6, 20.8 + i * .6);
            d.DrawGeometry(Plaid, Detail, NeckWrap);
            d.Pop(); d.Pop();
        }

        /// <summary>
        /// Draws a scarf draped from the neck to the hand, only in offer mode, with the thumb on
        /// top.
        /// </summary>
        void DrawOfferedScarf(DrawingContext d, PropFigure f, Point hand) {
            if (current != "offer") return;
            Point neck = PropPoint(f, child ? .475 : .47, child ? .461 : .319); int side = Outer(hand);
            StreamGeometry drape = new StreamGeometry();
            using (StreamGeometryContext g = drape.Open()) {
                g.BeginFigure(new Point(neck.X + 3, neck.Y), true, true);
                g.QuadraticBezierTo(new Point(hand.X + 2, hand.Y - 4), new Point(hand.X + side * 11, hand.Y + 1), true, false);
                g.LineTo(new Point(hand.X + side * 12, hand.Y + 8), true, false);
                g.QuadraticBezierTo(new Point(hand.X - 1, hand.Y + 2), new Point(neck.X - 3, neck.Y + 1.7), true, false);
            }
            d.DrawGeometry(Plaid, Detail, drape);
            for (int i = 0; i < 3; i++) Line(d, Detail, hand.X + side * 11.5, hand.Y + 2 + i * 2, hand.X + side * 14, hand.Y + 3.6 + i * 2);
            DrawThumb(d, hand, side);
        }

        /// <summary>
        /// Pushes two transforms that map the unit square onto the box from a to b; the caller must
        /// pop both.
        /// </summary>
        static void InSourceSpace(DrawingContext d, Point a, Point b) {
            d.PushTransform(new TranslateTransform(a.X, a.Y)); d.PushTransform(new ScaleTransform(b.X - a.X, b.Y - a.Y));
        }

        /// <summary>
        /// Paints hair shapes written in source fractions over the figure.
        /// </summary>
        void DrawUncoveredHair(DrawingContext d, PropFigure f) {
            InSourceSpace(d, PropPoint(f, 0, 0), PropPoint(f, 1, 1));
            d.DrawGeometry(HairBase, null, HairCap); d.DrawGeometry(HairLight, null, HairStreak); d.DrawGeometry(HairDark, null, HairStrand);
            d.Pop(); d.Pop();
        }

        /// <summary>
        /// Paints a reflection inside the lens shape and a glint; it pops six times: its three
        /// transforms, the clip and the two from InSourceSpace.
        /// </summary>
        void WornReflection(DrawingContext d, PropFigure f) {
            InSourceSpace(d, PropPoint(f, 0, 0), PropPoint(f, 1, 1));
            d.PushClip(ChildLens);
            d.PushTransform(new TranslateTransform(.465, .171)); d.PushTransform(new ScaleTransform(.013, .01)); d.PushTransform(new RotateTransform(-9));
            d.DrawGeometry(Honey, null, ReflectedFringe);
            d.Pop(); d.Pop(); d.Pop(); d.Pop(); d.Pop(); d.Pop();
            Point glint = PropPoint(f, .59, .131);
            Glint(d, glint.X, glint.Y, .48);
        }

        /// <summary>
        /// The tripod camera appears only for the adult hero in the portrait story holding the
        /// camera prop.
        /// </summary>
        bool CameraOnTripod { get { return actor == "hero" && !child && StoryId == "portrait" && prop == "camera"; } }

        static readonly Brush Ink = Paint(45, 44, 58), Cream = Paint(255, 239, 198), Honey = Paint(229, 172, 81), BenchWood = Paint(196, 148, 105), BenchTop = Paint(230, 190, 145);
        static readonly Pen BenchEdge = Stroke(Paint(84, 64, 54), 1.25);
        static readonly Brush Aqua = Paint(86, 151, 195), Ivory = Paint(255, 250, 237);
        static readonly Pen Fine = Stroke(Ink, 1.5);
        static readonly Pen BlueLine = Stroke(Aqua, 1.5), GoldLine = Stroke(Honey, 2.2), BackLine = Stroke(Ivory, 3.8);
        static readonly Brush Plaid = MakePlaid();
        static readonly Geometry ScarfFold = Shape("M 74,73 Q 87,81 108,72 L 112,80 Q 91,90 72,82 Z");
        static readonly Geometry ScarfTail = Shape("M 101,77 Q 117,79 130,101 L 122,109 Q 111,92 96,84 Z");
        static readonly Geometry BenchLeg = Shape("M 55,132 L 60,132 L 56,170 Q 54,172 52,170 Z");
        static readonly Geometry Spark = Shape("M 0,-4 Q .5,-.6 3.7,0 Q .6,.6 0,4 Q -.6,.6 -3.7,0 Q -.6,-.6 0,-4 Z");

        /// <summary>
        /// Indexed by atlas frame, 24 slots, filled only for frames 12 to 21 by ReadAtlas.
        /// </summary>
        static readonly BitmapSource[] facingPrint = new BitmapSource[24];
        /// <summary>
        /// One box per frame from 12 to 21, indexed by frame - 12, in atlas cell pixels.
        /// </summary>
        static readonly Int32Rect[] directionMarks = {
            new Int32Rect(171, 142, 28, 17), new Int32Rect(152, 142, 28, 18), new Int32Rect(136, 145, 27, 18),
            new Int32Rect(170, 141, 28, 12), new Int32Rect(150, 142, 28, 12), new Int32Rect(144, 144, 27, 12),
            new Int32Rect(169, 151, 34, 12), new Int32Rect(139, 151, 35, 12), new Int32Rect(114, 150, 35, 12),
            new Int32Rect(181, 123, 32, 12)
        };
        /// <summary>
        /// Slant per mark, same index as directionMarks, used when mirroring the print.
        /// </summary>
        static readonly double[] directionSlopes = { .20, .23, .28, -.06, -.07, -.07, .01, 0, 0, -.07 };
        static readonly Geometry ChildBalanceJacket = Shape("M 0,.286 L .252,.286 .284,.35 .372,.375 .416,.349 .474,.354 .536,.354 .633,.334 .713,.30 .73,.282 1,.282 1,.613 0,.613 Z");
        static readonly Geometry ChildHead = Shape("M 0,0 L 1,0 1,.480 .833,.507 .647,.517 .515,.526 .410,.515 .288,.503 .205,.473 .15,.451 0,.455 Z");
        static readonly Brush EdgePaper = Paint(255, 250, 239);
        static readonly Pen FoldInk = Stroke(Paint(150, 131, 113), .85);
        static readonly Brush EdgeHandle = MakeEdgeHandle();
        static readonly RectangleGeometry FromLeft = EdgeClip(90, 0, 90, 176), FromRight = EdgeClip(0, 0, 90, 176), BelowToolbar = EdgeClip(0, 20, 180, 156);
        static readonly Geometry ChildCornerFold = Shape("M 0,0 L 72,0 Q 62,-2 58,-12 Q 48,-40 0,-56 Z");
        static readonly Geometry ChildCornerCurl = Shape("M 0,-56 Q 37,-40 51,-23 Q 38,-31 27,-30 Q 12,-31 0,-56 Z");
        static readonly Pen ChildCornerLine = Stroke(Paint(140, 120, 104), .9);
        static readonly Brush CurlShade = Paint(236, 223, 200);
        static readonly RectangleGeometry LeftCornerFloor = EdgeClip(90, 0, 90, 172), RightCornerFloor = EdgeClip(0, 0, 90, 172);
        static readonly Geometry ChildBookmark = Shape("M 68,20 L 115,20 116.5,98 Q 116.5,102 113,103 L 69,103 Q 66,102 66.5,98 Z");
        static readonly Geometry ChildBookmarkLip = Shape("M 62,101.5 Q 79,103 92,102 L 118,101 Q 119,102 117,104 Q 115,105 111,105 L 70,106 Q 63,106 62,101.5 Z");
        static readonly Geometry ChildBookmarkCrease = Shape("M 111.8,20.6 Q 115,22.5 115.3,27.5");
        static readonly Geometry RestingJacket = Shape("M 0,.389 L .340,.389 .405,.377 .490,.393 .550,.389 .621,.373 .697,.392 1,.392 1,.595 .855,.595 Q .800,.625 .707,.605 L .738,.660 .751,.715 0,.715 Z");
        static readonly Geometry RestingPalm = Shape("M 0,.691 L .212,.692 .241,.727 .231,.759 0,.759 Z");
        static readonly Geometry WavingForearm = Shape("M .695,.597 Q .741,.570 .804,.574 Q .853,.580 .872,.608 L 1,.608 1,.750 .748,.750 .740,.681 .730,.659 .741,.638 Z");
        static readonly Brush PropSkin = Paint(255, 220, 194);
        static readonly Brush Lake = Paint(116, 184, 204), Leaf = Paint(182, 202, 147), PaperShade = Paint(222, 218, 181);
        static readonly Brush HairBase = Paint(59, 54, 60), HairLight = Paint(81, 74, 78), HairDark = Paint(41, 39, 45);
        static readonly Pen Detail = Stroke(Paint(88, 74, 71), .9), FingerEdge = Stroke(Paint(148, 105, 91), .8), Highlight = Stroke(Ivory, 1), MapFold = Stroke(Paint(155, 149, 117), .8);
        static readonly Geometry Thumb = Shape("M -1.5,-1.2 C -.3,-2.5 1.6,-2.8 3.3,-2.1 Q 4.2,-1.5 3.6,-.5 L 1.2,1 Q -.2,1.7 -1.6,.7 Z");
        static readonly Geometry NeckWrap = Shape("M -12,-2.5 Q -2,1.8 10.7,-3.2 Q 12.5,-.6 11.8,2.8 Q -.4,8.1 -12.8,3.5 Q -14.6,.2 -12,-2.5 Z");
        static readonly Geometry NeckTail = Shape("M -5,2 Q -12.5,4.4 -15.2,9.5 L -19.4,18.2 -13.2,21.5 Q -8.8,11.8 -1,5.4 Z");
        static readonly Geometry HairCap = Shape("M .226,.155 C .237,.105 .259,.083 .307,.067 Q .467,.024 .610,.048 Q .711,.068 .746,.108 L .746,.155 Q .696,.139 .665,.134 L .679,.16 Q .627,.142 .586,.125 L .608,.165 Q .536,.146 .463,.111 Q .426,.142 .387,.162 L .402,.132 Q .326,.158 .270,.171 L .283,.15 Z");
        static readonly Geometry HairStreak = Shape("M .276,.133 Q .300,.084 .396,.073 Q .343,.099 .321,.131 Z M .441,.066 Q .520,.048 .594,.069 Q .543,.065 .500,.080 Z M .556,.096 Q .624,.102 .671,.130 Q .601,.117 .556,.096 Z");
        static readonly Geometry HairStrand = Shape("M .341,.144 Q .409,.107 .458,.084 Q .435,.117 .403,.140 Z M .504,.102 Q .551,.118 .579,.143 Q .540,.128 .504,.102 Z");
        static readonly Geometry LensFace = Shape("M -14,-2.3 Q -13,-5.9 -7,-6.5 L 8.2,-6.5 Q 12,-6.4 13.4,-3.2 L 12.6,3 Q 9.8,4.8 3.8,3.8 L .8,1.2 -2.6,1.7 -4.4,4 Q -11.8,6.1 -13,3.6 Z");
        static readonly Geometry ChildLens = Shape("M .249,.224 L .291,.159 Q .366,.121 .570,.121 L .618,.135 .639,.181 .621,.195 .468,.206 .441,.19 .406,.20 .39,.223 .268,.244 Z");
        static readonly Geometry HalfBiscuit = Shape("M -.8,-8.8 Q 9.2,-8.3 9.9,-.1 Q 10.2,7.8 1.3,9.1 L -1.5,6 -.1,3 -1.9,.5 .2,-2.4 -1.4,-5.8 Z");
        /// <summary>
        /// Cached photo bitmaps, indexed by [child 0 or adult 1, plain 0 or album 1].
        /// </summary>
        static readonly BitmapSource[,] Snapshots = new BitmapSource[2, 2];
        static readonly Geometry GuideRiver = Shape("M -14,1 Q -9,-4 -5,-1 Q -1,2 1,.4 C 4,-4 8,-7 11,-6 Q 15,-5 13,-2 Q 11,.3 7,.2 L 3,2 Q -1,6 -6,2 Q -11,-.8 -14,3 Z");
        static readonly Geometry FarFold = Shape("M -5,-12.5 L 5,-9.1 5,11.6 -5,8.2 Z");
        static readonly Geometry CameraTop = Shape("M -8,-6 L -6,-9 -2,-9 0,-6 Z");
        static readonly Geometry PlaneShade = Shape("M -8,6 L -2,2 18,-10 3,10 Z");
        /// <summary>
        /// Parallel to HeadFractions: both hold 12 entries and the same index names one cast
        /// member.
        /// </summary>
        static readonly string[] AlbumCast = { "book", "cookie", "cat", "goggles", "ponytail", "flower", "glasses", "chestnut", "scarf", "hero", "liyu", "hao" };
        static readonly double[] HeadFractions = { .34, .36, 1, .37, .36, .39, .39, .39, .39, .37, .36, .38 };
        static readonly Geometry Canopy = Shape("M -75,0 C -47,-36 40,-37 75,0 Q 62,-5 52,3 Q 40,-6 28,3 Q 16,-6 3,3 Q -10,-6 -23,3 Q -36,-5 -48,4 Q -61,-5 -75,0 Z");
        static readonly Geometry WipeCloth = Shape("M 0,0 Q -4,-2 -7,-7 L -15,-3 Q -12,-1 -13,4 Q -8,2 -6,6 Q -3,2 0,2 Z");
        static readonly Pen ArchOutline = Stroke(Paint(71, 59, 65), 17.2), ArchFur = Stroke(Paint(251, 249, 255), 14.4), ArchShade = Stroke(Paint(220, 218, 240), 3.1), PawLine = Stroke(Paint(128, 117, 134), .8);
        /// <summary>
        /// Key times for the run tracks; the first and last are one cycle apart and the value
        /// arrays repeat their first value at the end.
        /// </summary>
        static readonly double[] RunTimes = { 0, .12, .24, .36, .51, .64, .77, .90, 1 };
        static readonly Geometry InkRunFace = Shape("M 95,0 H 242 V 111 L 212,113 Q 202,125 189,128 L 177,131 171,130 160,122 150,118 139,120 122,117 95,113 Z");
        static readonly Geometry InkYoungFace = Shape("M 75,0 H 225 V 108 L 209,111 198,115 185,118 170,119 161,121 150,118 145,114 127,116 118,113 95,110 Z");
        static readonly Geometry InkRunCoat = Shape("M 141,124 Q 144,120 146,116 L 153,113 Q 158,119 170,121 L 177,122 Q 182,127 182,137 Q 184,146 179,154 L 167,184 161,189 Q 143,184 111,198 L 108,195 112,177 Q 110,164 125,151 Q 134,143 141,132 Z");
        static readonly Geometry InkNearArm = Shape("M 68,118 L 135,118 Q 143,117 148,121 Q 150,133 147,139 Q 141,148 125,149 L 118,148 114,150 101,159 98,165 94,172 76,174 67,164 Z");
        static readonly Geometry InkFarArm = Shape("M 179,138 L 193,146 198,142 202,136 202,128 208,119 227,119 239,135 231,155 214,178 192,180 178,172 178,166 182,150 Z");
        static readonly Geometry InkLeg = Shape("M 99,192 Q 112,193 120,195 L 142,198 Q 150,212 160,230 L 178,257 176,268 168,271 158,278 155,281 149,279 139,260 130,238 122,226 117,219 110,207 Z");
        static readonly Pen RearAnkle = Stroke(Paint(66, 59, 72), 5.8), FrontAnkle = Stroke(Paint(81, 72, 85), 5.8);
        /// <summary>
        /// Cached run drawings by [adult 0 or child 1, right 0 or left 1, frame 0 to 39].
        /// </summary>
        static readonly DrawingGroup[,,] paintedCycles = new DrawingGroup[2, 2, 40];
        /// <summary>
        /// Source rows for the arm and leg inks, 14 points each, in atlas cell pixels.
        /// </summary>
        static readonly Point[] NearArmRows = RibbonRows(new Point(143, 131), new Point(111, 139), new Point(88, 160), 18);
        static readonly Point[] FarArmRows = RibbonRows(new Point(179, 147), new Point(194, 162), new Point(217, 139), 18);
        static readonly Point[] TrouserRows = RibbonRows(new Point(121, 197), new Point(143, 235), new Point(164, 274), 17);

        static readonly double[] NaturalFootX = { .18, .06, -.06, -.18, -.46, -.26, .14, .38, .18 };
        static readonly double[] NaturalLift = { 0, 0, 0, 0, .235, .28, .195, .095, 0 }, NaturalRoll = { -8, 0, 4, 27, 52, 41, 12, -10, -8 };
        static readonly Brush TrouserWaist = Paint(63, 57, 68);
        /// <summary>
        /// Finds the left and right edges of one trouser row for a leg from hip to knee to ankle.
        /// Cloth row 8 is at the hip, and rows past about 103 reach the ankle.
        /// </summary>
        static void WalkClothRow(Point hip, Point knee, Point ankle, double size, double y, out Point left, out Point right) {
            double t = (y - 8) / 94.87;
            Vector thigh = (knee - hip) * 2, shin = (ankle - knee) * 2;
            double transition = Math.Max(0, Math.Min(1, (t - .37) / .26));
            // Below t .37 the row follows the thigh; above .63 it equals knee + shin * (t - .5),
            // reaching the ankle at t = 1; between them a quadratic blend.
            Point point = hip + thigh * t + (shin - thigh) * (t >= .63 ? t - .5 : .13 * transition * transition);
            Vector rowSlope = thigh + (shin - thigh) * transition;
            rowSlope.Normalize();
            double narrowAtWaist = .8 + .2 * AgeEase(-.08, .22, t);
            // Half width is 32 * size, narrowed to 80% at the waist; an adult size .48 gives 15.36
            // units at full width.
            Vector normal = new Vector(rowSlope.Y, -rowSlope.X) * 32 * size * narrowAtWaist;
            left = point - normal; right = point + normal;
        }
        /// <summary>
        /// Maps 0, .5 and 1 to themselves with gentle cubic ends and a linear middle, joining at
        /// .32 from each end where both parts give .16.
        /// </summary>
        static double AdultSwingProgress(double t) { // Ease, then release stance smoothly at toe-off.
            double touch = Math.Min(t, 1 - t), soft = touch / .32;
            double value = touch < .32 ? .32 * soft * soft * soft * (1 - .5 * soft) : touch - .16;
            value /= 1 - .32;
            return t < .5 ? value : 1 - value;
        }
        /// <summary>
        /// Draws one strolling leg: the shoe, then the trousers warped through WalkClothRow bands
        /// into its WalkSurface. Stance takes phase 0 to .584 and swing the rest.
        /// </summary>
        void DrawWalkingLeg(DrawingContext d, Point hip, double x, double phase, double stride, bool far, double tuck) {
            double footX, footY, lift;
            // During stance the foot slides back from .292 stride to -.292 stride on the floor,
            // the toe turning with lift.
            if (phase < .584) { footX = (.292 - phase) * stride; footY = 0; lift = -12 * (1 - AgeEase(0, .13, phase)) + 24 * AgeEase(.37, .584, phase); }
            else {
                double swing = (phase - .584) / (1 - .584), profile = child ? swing * swing * (3 - 2 * swing) : AdultSwingProgress(swing);
                // Swing brings the foot from -.292 to .292 stride, so it joins the stance at both
                // ends.
                footX = stride * (.584 * (profile - .5) - (1 - .584) * (swing - profile));
                double clearance = Math.Sin(Math.PI * swing);
                // Foot clearance peaks mid-swing; the adult curve is cubic and the child's
                // squared, both reduced for short strides.
                footY = (child ? 5.6 : 4.9 * clearance) * clearance * clearance * (1.17 - .45 * swing) * Math.Min(1, .48 + .52 * stride / PageStrideLength(child));
                lift = 24 * (1 - AgeEase(.03, .74, swing)) - 12 * AgeEase(.46, .97, swing);
            }
            // tuck blends the foot to a fixed spot near the body and flattens its angle.
            footX = footX * (1 - tuck) + (far ? -4 : 5) * tuck; lift *= 1 - tuck;
            double scale = child ? .385 : .48;
            double soleScale = child ? .36 : .43;
            double soleAngle = lift * Math.PI / 180, unitY = Math.Sin(soleAngle), unitX = Math.Cos(soleAngle);
            // Largest extent of the sole below the ankle once turned by lift, so the shoe never
            // sinks below the floor.
            double soleHalf = 0; foreach (Point edge in walkingSole) soleHalf = Math.Max(soleHalf, edge.X * unitY + edge.Y * unitX);
            // The ankle is raised so the lowest sole point rests on y 172 minus any swing height.
            Point ankle = new Point(x + footX + (far ? .6 : -.6) + unitY * soleHalf * soleScale, 172 - footY * (1 - tuck) - soleHalf * soleScale);
            Vector along = ankle - hip; double length = along.Length;
            Vector axis = along / length, normal = new Vector(axis.Y, -axis.X);
            Point knee;
            if (child) {
                // Child knee by two-bone solving with thigh 17.4 and shin 18.4; reach is capped at
                // 35.8, their sum, so the square root stays defined.
                double reach = Math.Min(35.8, length), kneeAlong = (reach * reach + 17.4 * 17.4 - 18.4 * 18.4) / (2 * reach);
                knee = hip + axis * (kneeAlong * length / reach) + normal * Math.Sqrt(Math.Max(0, 17.4 * 17.4 - kneeAlong * kneeAlong));
            } else {
                // The adult knee bend peaks twice per cycle, near phase .09 and .735.
                double busy = .5 + .5 * Math.Cos(2 * Math.PI * (phase - .09)), kneeLift = .5 + .5 * Math.Cos(2 * Math.PI * (phase - .735));
                double cycle = 8 + 5 * Math.Pow(busy, 18) + 27 * Math.Pow(kneeLift, 7);
                // The knee bulges sideways from the hip-ankle midpoint by half the length times
                // tan(bend / 2), the bend running from 8 to at most 40 degrees.
                double bulge = length * .5 * Math.Tan(cycle * Math.PI / 360);
                knee = hip + along * .5 + normal * bulge;
            }
            d.PushTransform(new TranslateTransform(ankle.X, ankle.Y)); d.PushTransform(new RotateTransform(lift));
            d.PushTransform(new ScaleTransform(soleScale, soleScale));
            // The shoe is drawn first so the trousers cover its top.
            d.DrawImage(far ? walkFarShoe : walkShoe, new Rect(-19, -8, 50, 35)); d.Pop(); d.Pop(); d.Pop();
            Point upper, lower, row;
            // Only the first output of row 0 is used, as the upper edge of the first band; row is
            // replaced by the first band's own top edge.
            WalkClothRow(hip, knee, ankle, scale, 0, out upper, out row); // prime the upper clip edge
            WalkSurface pane = walkSurfaces[far ? 0 : 1];
            if (pane == null) pane = walkSurfaces[far ? 0 : 1] = new WalkSurface();
            // Begin clears the surface and anchors it at x, so leftover pixels from the previous
            // frame never show.
            pane.Begin(x);
            byte[] cloth = far ? backCloth : frontCloth;
            // Eight bands of 14.5 cloth rows, each split into two triangles mapping the cloth quad
            // onto the warped leg.
            for (int band = 0; band < 8; band++) {
                double row1 = 116.0 * band / 8, row2 = 116.0 * (band + 1) / 8; Point low;
                WalkClothRow(hip, knee, ankle, scale, row2, out low, out lower);
                Point topLeft = new Point(0, row1), topRight = new Point(64, row1), bottomRight = new Point(64, row2), bottomLeft = new Point(0, row2);
                pane.BandTriangle(cloth, upper, row, lower, topLeft, topRight, bottomRight);
                pane.BandTriangle(cloth, upper, lower, low, topLeft, bottomRight, bottomLeft);
                upper = low; row = lower;
            }
            // Uploads and draws the surface once per leg.
            pane.Display(d);
        }
        /// <summary>
        /// Draws the image at its own pixel size under the mask, so the masks are written in atlas
        /// pixels.
        /// </summary>
        static void WalkCut(DrawingContext d, BitmapSource image, Geometry mask) { d.PushClip(mask); d.DrawImage(image, new Rect(0, 0, image.PixelWidth, image.PixelHeight)); d.Pop(); }
        /// <summary>
        /// Strolling hero: far leg, near leg, then the torso, with the hip bobbing and the spine
        /// tilting with the gait.
        /// </summary>
        void DrawStrollingHero(DrawingContext d, double x, int dir, double phase, double stride, double tuck = 0) {
            LoadActionArt(); PrepareWalkingInk();
            double turn = 2 * Math.PI * phase, busy = Math.Cos(turn - .2) * (1 - tuck), kneeLift = Math.Cos(turn * 2 - .63) * (1 - tuck);
            // Shorter adult strides raise the hip: stride 30 against 60 moves hipY from 114.95 to
            // 112.575.
            double hipY = (child ? 129.1 : 114.95 - 4.75 * (1 - Math.Min(1, stride / PageStrideLength(false)))), bounce = (child ? 1.6 : .8) * kneeLift + 12 * tuck;
            Point hip = new Point(x + (child ? .85 : .42) * busy, hipY + bounce);
            if (dir < 0) d.PushTransform(new ScaleTransform(-1, 1, x, 0));
            // The far leg runs half a cycle behind the near one.
            DrawWalkingLeg(d, hip + new Vector(2.4, -3.2), x, (phase + .5) % 1, stride, true, tuck);
            DrawWalkingLeg(d, hip + new Vector(-1.7, -3.2), x, phase, stride, false, tuck);
            d.PushTransform(new TranslateTransform(hip.X, hip.Y));
            double stoopSpine = child ? 1.10 + 1.15 * busy : -2.30 + .38 * Math.Cos(turn - .4) * (1 - tuck);
            d.PushTransform(new RotateTransform(stoopSpine + 8 * tuck));
            if (child) DrawYoungStroller(d, dir, busy, kneeLift);
            else {
                // Adult torso at .472 scale with atlas pixel (65, 199) on the hip.
                d.PushTransform(new ScaleTransform(.472, .472)); d.PushTransform(new TranslateTransform(-65, -199));
                d.PushTransform(new ScaleTransform(1, 1.045, 65, 199));
                // The coat uses the reprinted frame when facing left, because the whole figure is
                // flipped after this.
                WalkCut(d, dir < 0 ? facingPrint[16] : atlas[16], WalkAdultCoat); d.Pop();
                d.PushTransform(new TranslateTransform(0, -4.005));
                d.PushTransform(new RotateTransform(-.35 - .25 * Math.Cos(turn - .51) - .16 * kneeLift, 66, 110));
                WalkCut(d, atlas[16], WalkAdultFace); d.Pop(); d.Pop(); d.Pop(); d.Pop();
            }
            d.Pop();
            d.Pop(); if (dir < 0) d.Pop();
        }
        /// <summary>
        /// Child stroller: far sleeve behind the coat, then the coat and its seam, the near arm in
        /// two parts, and the head from atlas frame 0.
        /// </summary>
        void DrawYoungStroller(DrawingContext d, int dir, double swing, double weight) {
            d.PushTransform(new ScaleTransform(.403, .403)); d.PushTransform(new TranslateTransform(-72, -183));
            BitmapSource hold = dir < 0 ? facingPrint[21] : atlas[21];
            d.PushTransform(new TranslateTransform(93, 114));
            // The far sleeve is mirrored and set behind the coat, swinging opposite to the near
            // arm.
            d.PushTransform(new RotateTransform(-5 - 19 * swing)); d.PushTransform(new ScaleTransform(-.87, .95)); d.PushTransform(new TranslateTransform(-48, -114));
            WalkCut(d, atlas[21], WalkYoungNearSleeve); d.Pop(); d.Pop(); d.Pop(); d.Pop();
            WalkCut(d, hold, WalkYoungCoat);
            d.DrawGeometry(null, YoungSeamInk, YoungSideSeam);
            d.PushTransform(new TranslateTransform(6, 0));
            // The near upper arm is clipped to rows above 155 and the forearm to rows from 154, so
            // they overlap by one row.
            d.PushTransform(new RotateTransform(-11 + 22 * swing, 48, 114)); d.PushClip(YoungUpperArm);
            WalkCut(d, atlas[21], WalkYoungNearSleeve); d.Pop(); d.PushClip(YoungForearm);
            // Shear that is zero at row 154, so the forearm bends from that row by push.
            double push = .2 - .09 * swing; d.PushTransform(new MatrixTransform(1, 0, push, 1, -154 * push, 0));
            WalkCut(d, atlas[21], WalkYoungNearSleeve); d.Pop(); d.Pop(); d.Pop(); d.Pop();
            d.PushTransform(new TranslateTransform(70, 101));
            d.PushTransform(new RotateTransform(-1.5 - 1.15 * swing - .8 * weight)); d.PushTransform(new ScaleTransform(1.27, 1.27)); d.PushTransform(new TranslateTransform(-81, -110));
            // Six pops close the head's four transforms and the two opening transforms.
            WalkCut(d, atlas[0], WalkYoungFace); d.Pop(); d.Pop(); d.Pop(); d.Pop(); d.Pop(); d.Pop();
        }
        static Geometry Shelter = Shape("M -24,7 Q -19,-10 -4,-10 Q 11,-10 23,5 Q 19,2 14,6 Q 10,1 4,6 Q 0,2 -6,6 Q -11,1 -17,7 Q -20,4 -24,7 Z");
        static Geometry Paper = Shape("M -22,-6 L 14,-11 26,0 -10,8 Z"), Heart = Shape("M 0,5 C -9,0 -9,-7 -4,-7 Q -1,-7 0,-4 Q 3,-9 7,-6 C 10,-2 6,1 0,5 Z");
        static readonly Brush CatWhite = Paint(251, 249, 255), CatShade = Paint(220, 218, 240);
        static readonly Pen CatEdge = Stroke(Paint(71, 59, 65), 1.6);
        static readonly Geometry ArchedBody = Shape("M 26,139 C 27,105 26,64 42,39 C 57,13 74,7 94,7 C 122,7 141,31 148,62 C 156,92 152,128 151,149 Q 152,154 155,158 Q 157,162 151,163 L 141,163 Q 137,162 138,158 C 141,122 141,94 133,68 C 125,39 114,27 93,25 C 74,24 61,36 52,53 C 40,77 44,119 42,142 Q 37,153 26,139 Z");
        static readonly Geometry ArchedShade = Shape("M 34,139 C 36,105 34,73 46,48 Q 63,14 92,17 Q 124,17 138,62 C 147,92 148,128 144,154 L 142,160 140,160 C 144,123 140,94 134,68 Q 119,26 93,25 C 62,22 44,58 41,88 L 42,138 Z");
        static readonly Geometry CatTail = Shape("M 147,93 Q 148,118 156,130 Q 164,141 170,134 Q 173,133 172,137 Q 168,149 157,141 Q 148,133 144,121 Z");
        static readonly Geometry ReflectedFringe = Shape("M -12,-2 Q -9,-6 -4,-4 L -5,0 -3,-2 -2,2 -1,-3 2,-2 0,2 4,-1 5,-3 Q 10,-5 12,-3 L 9,1 7,0 5,3 3,1 0,3 -2,1 -4,3 -6,1 -9,3 Z");
        static readonly Geometry WalkPant = Shape("M 40,196 Q 64,203 94,202 L 146,249 147,268 135,273 Q 121,274 113,286 L 108,290 100,289 70,245 67,232 Q 54,213 46,205 Z");
        static readonly Geometry WalkShoe = Shape("M 76,274 Q 84,279 91,276 Q 98,273 101,272 L 106,277 Q 113,277 122,286 L 127,308 H 73 Z");
        static readonly Geometry WalkAdultCoat = Shape("M 0,121 L 46,116 51,104 Q 59,110 69,113 L 77,116 88,113 101,124 129,150 V 196 L 86,204 Q 65,203 47,199 L 34,196 0,194 Z");
        static readonly Geometry WalkAdultFace = Shape("M 0,0 H 130 V 117 L 96,119 83,121 Q 68,117 58,110 L 46,105 27,111 0,111 Z");
        static readonly Geometry WalkYoungFace = Shape("M 0,0 H 157 V 108 L 110,108 Q 99,119 86,117 L 77,114 65,108 54,109 46,110 0,111 Z");
        static readonly Geometry WalkYoungCoat = Shape("M 54,98 L 78,99 88,94 97,103 105,114 Q 101,134 103,151 L 109,169 104,181 Q 80,188 47,183 L 42,181 49,154 52,131 46,113 Z");
        static readonly Geometry WalkYoungNearSleeve = Shape("M 46,109 L 54,115 Q 57,128 53,143 Q 49,154 52,169 L 49,179 Q 46,184 46,190 L 52,202 48,211 38,215 17,205 16,159 27,125 Z");
        static readonly Geometry YoungSideSeam = Shape("M 101,137 Q 103,150 107,161 Q 112,175 104,182");
        static readonly Pen YoungSeamInk = Stroke(Paint(48, 44, 53), 1.55);
        static readonly RectangleGeometry YoungUpperArm = EdgeClip(0, 0, 130, 155), YoungForearm = EdgeClip(0, 154, 130, 62);

        static Geometry KneeMask = Shape("M 0.215,0.718 Q 0.22,0.662 0.27,0.641 Q 0.34,0.602 0.433,0.61 Q 0.483,0.616 0.497,0.636 Q 0.525,0.602 0.606,0.61 Q 0.688,0.604 0.725,0.659 L 0.766,0.708 0.755,0.78 0.80,1 0.15,1 Z");
        static readonly Brush Tea = Paint(164, 99, 63), Rose = Paint(221, 121, 109), Sky = Paint(182, 218, 230);
        static readonly Pen BrownLine = Stroke(Paint(100, 71, 58), 1.6), RainLine = Stroke(Paint(113, 171, 202), 2.1);
        static readonly Geometry MapSheet = Shape("M -15,-9 L -5,-13 5,-9 15,-13 15,8 5,12 -5,8 -15,12 Z");
        static readonly Geometry CupBody = Shape("M -10,-6 L 9,-6 7,6 Q 6,11 -1,11 Q -8,11 -9,5 Z");
        static readonly Geometry PlaneWing = Shape("M -16,-5 L 18,-10 3,10 -2,2 -8,6 -6,0 Z");
        static readonly Geometry Wing = Shape("M 0,0 Q -11,-15 -13,-7 Q -15,-2 -6,1 Q -14,1 -10,7 Q -5,10 0,1 Z");
        /// <summary>
        /// Crops by fractions of the source, rounding the far edges up and keeping at least one
        /// pixel. Example: 1000 by 1000 with y 0 and height .555 gives rows 0 to 555.
        /// </summary>
        static BitmapSource Region(BitmapSource source, double x, double y, double width, double height) {
            int left = (int)(x * source.PixelWidth), top = (int)(y * source.PixelHeight);
            int right = Math.Min(source.PixelWidth, (int)Math.Ceiling((x + width) * source.PixelWidth));
            int bottom = Math.Min(source.PixelHeight, (int)Math.Ceiling((y + height) * source.PixelHeight));
            CroppedBitmap result = new CroppedBitmap(source, new Int32Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top)));
            result.Freeze(); return result;
        }

        /// <summary>
        /// Builds the seated art for the actor. Hero and scarf get a jacket with a masked hem and
        /// drawn knees; listed actors get an upper crop and a redrawn lap; cat uses the whole
        /// portrait; an empty or unknown actor gets none.
        /// </summary>
        void PrepareSeat() {
            seatUpper = seatedVisitor = hangingSleeve = null;
            if (string.IsNullOrEmpty(actor)) return;
            // The cat counts as all upper body, with the waist at the very bottom.
            if (actor == "cat") { seatUpper = portrait; waist = 1; return; }
            // Hero and scarf get no lap; DrawSitting draws the shared knees under their jacket
            // instead.
            if (actor == "hero" || actor == "scarf") { waist = actor == "hero" ? (child ? .809 : .649) : (child ? .697 : .555); seatUpper = MakeJacket(portrait, waist, actor == "scarf"); return; }
            switch (actor) {
                case "liyu": waist = child ? .66 : .53; break;
                case "hao": waist = child ? .65 : .51; break;
                case "ponytail": waist = child ? .64 : .54; break;
                case "flower": waist = child ? .66 : .59; break;
                case "chestnut": waist = child ? .67 : .62; break;
                case "glasses": waist = child ? .74 : .66; break;
                case "goggles": waist = child ? .72 : .65; break;
                case "book": waist = child ? .635 : .505; break;
                case "cookie": waist = child ? .77 : .49; break;
                default: return;
            }
            bool plainTail = actor == "ponytail" || (child && (actor == "chestnut" || actor == "flower"));
            // hem is the fraction where the lap ends; it defaults to 45% of the way from the waist
            // to the bottom.
            hem = actor == "hao" || actor == "liyu" ? (child ? .84 : .90) : plainTail ? .81 : waist + (1 - waist) * .45;
            seatUpper = Region(portrait, 0, 0, 1, waist); seatedVisitor = MakeLap();
        }
        double LapDrop { get { return child ? 12 : 16; } }
        double CalfDrop { get { return child ? 12 : 16; } }
        /// <summary>
        /// The shoe line sits at least .018 below the hem.
        /// </summary>
        double ShoeLine { get { return Math.Max(hem + .018, child ? .868 : .902); } }
        /// <summary>
        /// Example: adult waist .55 and hem .7 give a shoe line of .902 and 106 * .098 / .55 =
        /// 18.9, capped at 14.
        /// </summary>
        double ShoeDrop { get { return Math.Min(child ? 13 : 14, (child ? 91 : 106) * (1 - ShoeLine) / waist); } }

        /// <summary>
        /// Maps a source point of the portrait to the seated figure: above the waist a plain scale
        /// that puts the waist on the chair, below it the lap, calves and shoes bent forward and
        /// down.
        /// </summary>
        Point SeatedPoint(double sourceX, double sourceY, double topBody, double cx, double localChair) {
            if (actor == "cat") {
                // The cat is placed whole with its bottom 2 units below the chair line.
                double catHeight = child ? 63 : Math.Min(84, 96 * portrait.PixelHeight / portrait.PixelWidth), catWidth = catHeight * portrait.PixelWidth / portrait.PixelHeight;
                return new Point(cx + (sourceX - .5) * catWidth, localChair + 2 + (sourceY - 1) * catHeight);
            }
            // The upper rectangle is exactly the source rectangle whose lower edge is waist; it rests on the bench.
            double width = topBody * portrait.PixelWidth / (waist * portrait.PixelHeight), x = cx + (sourceX - .5) * width;
            // Hero and scarf have no lap mapping, so even points below the waist use the plain
            // scale.
            if (sourceY <= waist || actor == "hero" || actor == "scarf") return new Point(x, localChair + (sourceY / waist - 1) * topBody);
            // raw covers waist to hem, intoCalf hem to shoe line, intoShoe the rest.
            double raw = Math.Min(1, (sourceY - waist) / (hem - waist)), intoCalf = Math.Max(0, Math.Min(1, (sourceY - hem) / (ShoeLine - hem))), intoShoe = Math.Max(0, (sourceY - ShoeLine) / (1 - ShoeLine));
            double hemVisibility = raw * (2 - raw), t = intoCalf * intoCalf * (3 - 2 * intoCalf);
            // The figure widens by up to 8.5% at the hem and narrows back through the calf,
            // shifting sideways by the same measures.
            double scale = 1 + .085 * hemVisibility - .085 * t, bodyOffset = (.048 * hemVisibility - .072 * t) * width;
            // Lap, calf and shoe drops stack downward from the chair line.
            return new Point(cx + (x - cx) * scale + bodyOffset, localChair + LapDrop * raw + CalfDrop * t + ShoeDrop * intoShoe);
        }

        /// <summary>
        /// Renders the portrait below the waist through SeatedPoint into a bitmap at 4 pixels per
        /// canvas unit, 1.36 times the upper width, sampling with premultiplied bilinear filtering.
        /// </summary>
        BitmapSource MakeLap() {
            double topHeight = child ? 91 : 106, width = topHeight * portrait.PixelWidth / (waist * portrait.PixelHeight), drop = LapDrop + CalfDrop;
            int wide = (int)Math.Ceiling(width * 1.36 * 4), tall = (int)Math.Ceiling((drop + ShoeDrop) * 4);
            FormatConvertedBitmap converted = new FormatConvertedBitmap(portrait, PixelFormats.Pbgra32, null, 0);
            int sw = converted.PixelWidth, sh = converted.PixelHeight; byte[] source = new byte[sw * sh * 4], output = new byte[wide * tall * 4];
            converted.CopyPixels(source, sw * 4, 0);
            // The adult cookie actor's right sleeve between the waist and .621 is moved into
            // hangingSleeve and erased from the source so the lap does not bend it.
            if (actor == "cookie" && !child) {
                int start = (int)(sh * waist), end = (int)Math.Ceiling(sh * .621); byte[] sleeve = new byte[(end - start) * sw * 4];
                for (int y = start; y < end; y++) {
                    // The sleeve edge sits at 78% of the width down to .535, then slants left by
                    // .37 of the width per unit of height.
                    double u = y / (double)sh, left = u < .535 ? .78 : .78 - (u - .535) * .37; int rightEdge = (int)Math.Round(sw * left);
                    int at = (y * sw + rightEdge) * 4, count = (sw - rightEdge) * 4;
                    Buffer.BlockCopy(source, at, sleeve, ((y - start) * sw + rightEdge) * 4, count);
                    Array.Clear(source, at, count);
                }
                hangingSleeve = BitmapSource.Create(sw, end - start, 96, 96, PixelFormats.Pbgra32, null, sleeve, sw * 4); hangingSleeve.Freeze();
            }
            for (int row = 0; row < tall; row++) {
                double depth = (row + .5) / 4;
                // Inverts SeatedPoint's drops: row depth falls in the lap, calf or shoe span, and
                // each span maps linearly back to its range of source heights.
                double y = depth <= LapDrop ? waist + (hem - waist) * depth / LapDrop : depth <= drop ? hem + (ShoeLine - hem) * (depth - LapDrop) / CalfDrop : Math.Min(1, ShoeLine + (1 - ShoeLine) * (depth - drop) / ShoeDrop);
                // wide / 8 is half the bitmap width in canvas units, the figure's centre.
                Point rowLeft = SeatedPoint(0, y, topHeight, wide / 8.0, 0), rowRight = SeatedPoint(1, y, topHeight, wide / 8.0, 0);
                // Preserve the source's feathered front-edge values; premultiplied bilinear avoids black halos.
                double sourceRow = y * sh - .5; int row0 = Math.Max(0, Math.Min(sh - 2, (int)Math.Floor(sourceRow))); double rowFraction = Math.Min(1, sourceRow - row0);
                for (int column = 0; column < wide; column++) {
                    // The output column maps linearly between the row's left and right ends onto
                    // source columns.
                    double sourceColumn = ((column + .5) / 4 - rowLeft.X) / (rowRight.X - rowLeft.X) * sw - .5;
                    // Columns outside the source, or on its last column, stay transparent.
                    int source0 = (int)Math.Floor(sourceColumn); if (source0 < 0 || source0 >= sw - 1) continue; double sourceFraction = sourceColumn - source0;
                    int atTop = (row0 * sw + source0) * 4;
                    for (int channel = 0; channel < 4; channel++) {
                        double top = source[atTop + channel] * (1 - sourceFraction) + source[atTop + 4 + channel] * sourceFraction;
                        double next = source[atTop + sw * 4 + channel] * (1 - sourceFraction) + source[atTop + sw * 4 + 4 + channel] * sourceFraction;
                        // Adding .5 before the cast rounds to the nearest byte.
                        output[(row * wide + column) * 4 + channel] = (byte)(top * (1 - rowFraction) + next * rowFraction + .5);
                    }
                }
            }
            BitmapSource lap = BitmapSource.Create(wide, tall, 96, 96, PixelFormats.Pbgra32, null, output, wide * 4); lap.Freeze(); return lap;
        }

        /// <summary>
        /// Makes the seated jacket: rows above the band stay as they are, rows from 4.5% above to
        /// 11% below the waist keep only line art and lapels dilated by 2 pixels, and rows below
        /// are left out of the bitmap.
        /// </summary>
        static BitmapSource MakeJacket(BitmapSource source, double waistLine, bool camel) {
            BitmapSource converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            // Example: a 1000-pixel portrait with waist .649 gives a band from row 604 to 759,
            // which is also the output height.
            int width = converted.PixelWidth, height = converted.PixelHeight, top = (int)((waistLine - .045) * height), bottom = Math.Min(height, (int)((waistLine + .110) * height));
            byte[] pixels = new byte[width * bottom * 4]; converted.CopyPixels(new Int32Rect(0, 0, width, bottom), pixels, width * 4, 0);
            bool[] reserved = new bool[width * bottom];
            for (int y = top; y < bottom; y++) for (int x = 0; x < width; x++) {
                    int o = (y * width + x) * 4; int b = pixels[o], g = pixels[o + 1], r = pixels[o + 2];
                    // The camel jacket uses red line art; others use the blue line-art test.
                    bool lineArt = camel ? (r - b > 25) : (b - r > 27 && b - g > 12);
                    // Preserve the open lapels/tie and hem seam as reserved details.
                    bool openFront = r - b > 27 && r - g > 8 && r > 112;
                    // For the camel jacket, pale pixels above the waist are kept too.
                    bool pale = camel && r > 180 && g > 176 && b > 172 && Math.Abs(r - b) < 25 && y < waistLine * height;
                    if (!(pixels[o + 3] >= 28 && (lineArt || openFront || pale))) continue;
                    for (int yy = Math.Max(top, y - 2); yy <= Math.Min(bottom - 1, y + 2); yy++) for (int xx = Math.Max(0, x - 2); xx <= Math.Min(width - 1, x + 2); xx++) reserved[yy * width + xx] = true;
                }
            // The counter walks pixel indices from the band's first row to the end; alpha is
            // cleared for every unreserved pixel.
            for (int y = top * width; y < reserved.Length; y++) if (!reserved[y]) pixels[y * 4 + 3] = 0;
            BitmapSource result = BitmapSource.Create(width, bottom, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4); result.Freeze(); return result;
        }
        /// <summary>
        /// Loads the atlas once, then builds the knees from frame 18: clipped by KneeMask, bluish
        /// pixels recoloured to one dark shade, then cropped to ink.
        /// </summary>
        static void LoadActionArt() {
            if (atlas == null) atlas = ReadAtlas();
            if (knees == null) {
                BitmapSource source = atlas[18];
                DrawingVisual cut = new DrawingVisual();
                using (DrawingContext d = cut.RenderOpen()) { d.PushTransform(new ScaleTransform(source.PixelWidth, source.PixelHeight)); d.PushClip(KneeMask); d.DrawImage(source, new Rect(0, 0, 1, 1)); d.Pop(); d.Pop(); }
                RenderTargetBitmap target = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32); target.Render(cut); target.Freeze();
                FormatConvertedBitmap converted = new FormatConvertedBitmap(target, PixelFormats.Bgra32, null, 0);
                int width = target.PixelWidth, height = target.PixelHeight; byte[] pixels = new byte[width * height * 4]; converted.CopyPixels(pixels, width * 4, 0);
                // Visible pixels whose blue exceeds red by more than 17 get the fixed dark colour.
                for (int index = 0; index < pixels.Length; index += 4) if (pixels[index + 3] > 0 && pixels[index] > pixels[index + 2] + 17) { pixels[index] = 67; pixels[index + 1] = 59; pixels[index + 2] = 63; }
                BitmapSource tinted = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4); tinted.Freeze();
                knees = CropInk(tinted, new Int32Rect(0, 0, width, height));
            }
        }
        /// <summary>
        /// Draws a seated figure with the waist on chair: the cat whole, hero and scarf as knees
        /// plus jacket, others as upper crop plus lap and any hanging sleeve.
        /// </summary>
        void DrawSitting(DrawingContext d, double topBody, double cx, double chair, bool crouch = false) {
            if (actor == "cat") { Point start = SeatedPoint(0, 0, topBody, cx, chair), end = SeatedPoint(1, 1, topBody, cx, chair); d.DrawImage(portrait, new Rect(start, end)); return; }
            // Canvas units per portrait pixel, so the waist row lands topBody units above the
            // chair.
            double trueScale = topBody / (portrait.PixelHeight * waist), width = portrait.PixelWidth * trueScale, top = chair - topBody;
            if (seatedVisitor == null) {
                // Crouching uses smaller, wider knees turned -7 degrees.
                LoadActionArt(); double kneeX = cx + width * (actor == "hero" && child ? .039 : 0), kneeH = crouch ? 30.0 : (child ? 36 : 45), kneeW = (crouch ? 40 : kneeH) * knees.PixelWidth / knees.PixelHeight;
                if (crouch) d.PushTransform(new RotateTransform(-7, kneeX, chair));
                d.DrawImage(knees, new Rect(kneeX - kneeW / 2, chair - 6, kneeW, kneeH));
                if (crouch) d.Pop();
                // A seated hero in surprise shows the startled jacket from atlas frame 3.
                if (actor == "hero" && current == "surprise" && !crouch) DrawStartledJacket(d, cx, chair, topBody * (child ? .98 : 1));
                else d.DrawImage(seatUpper, new Rect(cx - width / 2, top, width, seatUpper.PixelHeight * trueScale));
            } else {
                double visitorWidth = seatedVisitor.PixelWidth / 4.0;
                // The upper crop is .35 units taller than topBody so it overlaps the lap without a
                // seam.
                d.DrawImage(seatUpper, new Rect(cx - width / 2, top, width, topBody + .35));
                d.DrawImage(seatedVisitor, new Rect(cx - visitorWidth / 2, chair, visitorWidth, LapDrop + CalfDrop + ShoeDrop));
                if (hangingSleeve != null) d.DrawImage(hangingSleeve, new Rect(cx - width / 2, chair - .15, width, hangingSleeve.PixelHeight * trueScale));
            }
        }

        /// <summary>
        /// Draws atlas frame 3's jacket, cut at .608, with its belt on the given line; the cut is
        /// made once and shared.
        /// </summary>
        void DrawStartledJacket(DrawingContext d, double cx, double belt, double upperHeight) {
            BitmapSource source = atlas[3];
            if (startledJacket == null) startledJacket = MakeJacket(source, .608, false);
            double scale = upperHeight / (source.PixelHeight * .608), width = source.PixelWidth * scale;
            d.DrawImage(startledJacket, new Rect(cx - width / 2, belt - upperHeight, width, startledJacket.PixelHeight * scale));
        }

        Point GroundedSurprisePoint(double height, double cx, double floor, double x, double y) {
            // Source y=.608 is the jacket belt; this maps back to the actual floor-relative height/width box.
            double body = height * (child ? .76 : .65), scale = body / (atlas[3].PixelHeight * .608);
            // Maps a source fraction of frame 3 to canvas, scaled so the belt sits at 65% of the
            // height (76% for a child) above the top.
            return new Point(cx + (x - .5) * atlas[3].PixelWidth * scale, floor - height + y * atlas[3].PixelHeight * scale);
        }

        /// <summary>
        /// Standing surprise: the legs from the lower 37.5% of frame 4 under the frame 3 jacket,
        /// with a dark waistband between them.
        /// </summary>
        void DrawStandingSurprise(DrawingContext d, double cx, double floor, double height) {
            if (standingLegs == null) standingLegs = Region(atlas[4], 0, .625, 1, .375);
            // Anchor what is visible at this scale to the floor; mapping the legs down from an invisible
            // torso key would leave a pale gap between the jacket hem and the shoes.
            double hem = GroundedSurprisePoint(height, cx, floor, .5, .608).Y, scale = (hem - (floor - height)) / (atlas[3].PixelHeight * .608);
            // The legs fill from 2 units above the hem down to the floor.
            double legWidth = standingLegs.PixelWidth * scale, legHeight = floor - hem + 2;
            Rect legs = new Rect(cx - legWidth * .477, hem - 2, legWidth, legHeight);
            d.DrawEllipse(TrouserWaist, null, new Point(cx, hem - 1), 36 * scale, 6 * scale); d.DrawImage(standingLegs, legs);
            DrawStartledJacket(d, cx, hem, hem - (floor - height));
        }
        /// <summary>
        /// Atlas frame for a hero gesture, or -1 for none; surprise while seated has no frame. Walk
        /// and run step through 15 to 17 and 12 to 14 with the same 0, 1, 2, 1 order as DrawPet.
        /// </summary>
        int GestureFrame(string mode, double t, double power) {
            if (mode == "surprise" && (Perched || SharedBench)) return -1;
            switch (mode) {
                case "draw": return 5; case "erase": return 10; case "guard": return 4; case "tidy": return 22;
                case "grab": return 1; case "panic": case "surprise": return 3; case "pat": return 6; case "pant": return 7;
                case "walk": case "run":
                    double turn = t * (mode == "run" ? 4 + 2.5 * power : 1.6); int sheet = (int)(turn * 4) % 4;
                    return (mode == "run" ? 12 : 15) + (sheet == 3 ? 1 : Math.Abs(sheet));
            }
            return -1;
        }
        void DrawGesture(DrawingContext d, int frame, double height, double cx, double floor, int side) {
            LoadActionArt();
            if (current == "surprise") {
                DrawStandingSurprise(d, cx, floor, height); return;
            }
            bool faceLeft = (current == "walk" || current == "run") && side < 0;
            DrawGestureFrame(d, frame, height, cx, floor, faceLeft);
        }
        /// <summary>
        /// Draws an atlas frame standing on floor, optionally flipped with its reprinted copy;
        /// children are drawn in two bands with the upper band larger.
        /// </summary>
        void DrawGestureFrame(DrawingContext d, int frame, double height, double cx, double floor, bool flip) {
            BitmapSource source = flip ? facingPrint[frame] : atlas[frame];
            double width = height * source.PixelWidth / source.PixelHeight;
            // Never let a movement frame grow wider than the card allows.
            if (width > 162) { height *= 162 / width; width = 162; }
            // flip needs a reprinted copy for frame, which exists only for 12 to 21.
            if (flip) d.PushTransform(new ScaleTransform(-1, 1, cx, 0));
            double top = floor - height;
            if (child) {
                // Each source band keeps its own uniform scale and is clipped to its neighbour at the shared seam.
                double row = frame == 3 ? .39 : .40, upper = height * (row + .09);
                // Child upper band: source rows from 0 to row fill the top (row + .09) of the
                // height; with height 139 and row .4 that band is 68.1 units.
                d.PushClip(new RectangleGeometry(new Rect(cx - width / 2, top, width, upper + .3)));
                d.DrawImage(source, new Rect(cx - width / 2, top, width, upper / row)); d.Pop();
                // The lower band's scale is chosen so source row .4 meets the upper band's edge
                // and its bottom meets the floor: (139 - 68.1) / .6 is about 118.2.
                double lower = (height - upper) / (1 - row);
                d.PushClip(new RectangleGeometry(new Rect(cx - width / 2, top + upper, width, height - upper)));
                d.DrawImage(source, new Rect(cx - width / 2, top + upper - lower * row, width, lower)); d.Pop();
            } else d.DrawImage(source, new Rect(cx - width / 2, top, width, height));
            if (flip) d.Pop();
        }

        /// <summary>
        /// Sets or clears (null) the cat that shelters the figure; the face is the top-left 16.9%
        /// by 53.4% of the inked image.
        /// </summary>
        public void SetShelter(System.Windows.Media.ImageSource image) {
            BitmapSource source = image as BitmapSource;
            if (image != null && source == null) throw new ArgumentException("遮雨的角色需要位图。", "image");
            // The same bitmap object again is ignored.
            if (ReferenceEquals(source, shelterSource)) return;
            shelterSource = source; shelterFace = null;
            if (source != null) {
                BitmapSource cat = CropInk(source, new Int32Rect(0, 0, source.PixelWidth, source.PixelHeight));
                int width = Math.Max(1, (int)Math.Ceiling(cat.PixelWidth * .169)), height = Math.Max(1, (int)Math.Ceiling(cat.PixelHeight * .534));
                CroppedBitmap stableFace = new CroppedBitmap(cat, new Int32Rect(0, 0, width, height));
                stableFace.Freeze(); shelterFace = stableFace;
            }
            InvalidateVisual();
        }
        /// <summary>
        /// Draws the chosen portrait actor: per-mode sway, optional shelter or rain, then sitting,
        /// gesture frame or plain portrait, and finally props and mode marks.
        /// </summary>
        void DrawSelectedPet(DrawingContext d) {
            int dir = Facing < 0 ? -1 : 1; double t = clock, glide = Math.Sin(t * 3.3), motionAge = Math.Max(0, t - entered);
            double baseFigure = child ? 139 : 161, baseFloor = 173, baseX = 90, baseRotate = 0, baseScale = 1; string mode = SharedBench && current == "idle" ? "perch" : current;
            bool seated = Perched || SharedBench;
            // Seated figures are shorter and stand on the bench line.
            if (seated) { baseFigure = child ? 119 : 137; baseFloor = SharedBench ? (child ? 157 : 166) : 166; }
            switch (mode) {
                case "walk": case "run":
                    bool running = mode == "run"; double turn = t * (running ? 8.8 + strength * 3 : 4.8);
                    baseFloor -= Math.Abs(Math.Sin(turn)) * (running ? 8 : 3); baseRotate = dir * (running ? 6.0 : 2.4) + Math.Sin(turn) * 1.8; baseX += dir * Math.Sin(turn) * 2;
                    break;
                case "grab": baseFloor -= 5; baseRotate = 4 * Math.Sin(t * 5); break;
                case "panic": baseFloor -= 6; baseX += 2.5 * Math.Sin(t * 26); baseRotate = 3.3 * Math.Cos(t * 15); break;
                case "guard": baseX -= dir * 3; baseRotate = -dir * (3 + 1.8 * Math.Sin(t * 9)); break;
                case "avoid": baseX -= dir * 5; baseRotate = -dir * 6; break;
                case "perch": case "scarf": baseScale = 1 + .006 * glide; break;
                case "glance": case "peek": baseRotate = dir * (3.4 + 1.6 * glide); baseX += dir * 2.5; break;
                case "pat": baseScale = 1 - .024 * Math.Abs(Math.Sin(t * 8)); break;
                case "pant": baseScale = 1 - .032 * Math.Abs(Math.Sin(t * 7)); baseRotate = dir * 3; break;
                case "tidy": baseRotate = -dir * 2 * Math.Sin(t * 6); break;
                case "draw": baseX += Math.Sin(t * (7 + strength * 8)) * 2.8; baseRotate = -2.5 + glide * 1.8; break;
                case "erase": baseX += Math.Sin(t * 21) * 3.2; baseRotate = -2 + glide * 2; break;
                case "reach": case "offer": case "point": baseX += dir * (mode == "reach" ? 6 : 3); baseRotate = dir * (mode == "point" ? 4 : 6) + glide; break;
                case "think": baseRotate = -dir * (3 + glide); break;
                // Standing surprise hops once while the clock is under .40.
                case "surprise": if (seated) { baseFloor -= 4 + Math.Abs(Math.Sin(t * 5)) * 5; baseRotate = -dir * 4; break; } double hop = t < .40 ? Math.Sin(Math.PI * Math.Max(0, t) / .40) : 0; baseFloor -= 8 * hop; baseRotate = -dir * 3 * hop; break;
                case "duck": baseScale = .87 + .018 * glide; baseRotate = -dir * 4; break;
                // The sneeze is a sharp pulse, cos to the fourth, that squashes and tips the
                // figure.
                case "sneeze": double sneeze = Math.Pow(Math.Max(0, Math.Cos(t * 9)), 4); baseScale = 1 - .12 * sneeze; baseRotate = dir * (8 * sneeze - 1.5); break;
                case "wave": baseRotate = dir * 3 * Math.Sin(t * 7); baseX += Math.Sin(t * 7); break;
                case "sip": baseRotate = -dir * (2.8 + 1.6 * glide); break;
                case "smile": baseScale = 1 + .012 * glide; baseRotate = -dir * 1.8; break;
                case "hop": baseFloor -= 1 + Math.Abs(Math.Sin(t * 5.2)) * 14; baseRotate = dir * Math.Sin(t * 5.2) * 3; break;
                default: baseScale = 1 + .005 * glide; break;
            }
            // With a sheltering cat the figure always takes a fixed crouch under it, whatever the
            // mode.
            if (shelterFace != null) {
                DrawShelteringCat(d);
                baseFigure = 119; baseFloor = 168; baseX = 93; baseRotate = 0; baseScale = 1;
            }
            if (child && actor == "cat") baseFigure = Math.Min(baseFigure, 90);
            double figureWidth = baseFigure * portrait.PixelWidth / portrait.PixelHeight;
            // Wide portraits are capped at 155 units and shortened to match.
            if (figureWidth > 155) { baseFigure *= 155 / figureWidth; figureWidth = 155; }
            if (prop == "rain" && shelterFace == null) DrawStageProp(d, "rain", 0, 0, dir);
            if (CameraOnTripod) DrawTimerCamera(d, dir, figureWidth);
            d.PushTransform(new TranslateTransform(baseX - 90, baseFloor - 173));
            d.PushTransform(new RotateTransform(baseRotate, 90, 173 - baseFigure * .16));
            d.PushTransform(new ScaleTransform(1, baseScale, 90, 173));
            if (mode == "run") { if (dir < 0) d.PushTransform(new ScaleTransform(-1, 1, 90, 0)); Dash(d); if (dir < 0) d.Pop(); }
            // Gesture frames are only for the hero without shelter; sitting needs seat art and no
            // gesture frame.
            int actionFrame = actor == "hero" && shelterFace == null ? GestureFrame(mode, t, strength) : -1; bool sitting = seated && seatUpper != null && actionFrame < 0 && shelterFace == null;
            // The belt line follows the floor: a floor of 166 gives 134.
            double belt = 127 - (baseFloor - 173), topHeight = child ? 91 : 106;
            bool neighborWalking = child && actor == "cat" && prop == "shelter" && !SharedUmbrella;
            if (neighborWalking) DrawKittenUmbrella(d, dir, baseFigure, figureWidth);
            // Under the shelter the figure crouches at a fixed size and place.
            if (shelterFace != null && seatUpper != null) { DrawSitting(d, 80, 90, 146, true); if (WipingEar) DrawEarWipe(d); }
            else if (sitting) DrawSitting(d, topHeight, 90, belt);
            else if (actionFrame >= 0) {
                if (mode == "draw" || mode == "erase") DrawWorkingProp(d, mode == "erase", FigureForProps(figureWidth, baseFigure, false, topHeight, belt, actionFrame, dir));
                DrawGesture(d, actionFrame, baseFigure, 90, 173, dir);
            } else {
                bool flip = actor == "cat" && !child && dir > 0;
                if (flip) d.PushTransform(new ScaleTransform(-1, 1, 90, 0));
                d.DrawImage(portrait, new Rect(90 - figureWidth / 2, 173 - baseFigure, figureWidth, baseFigure));
                if (flip) d.Pop();
            }
            // Built after drawing so prop points use the final mode and frame.
            PropFigure figure = FigureForProps(figureWidth, baseFigure, sitting, topHeight, belt, actionFrame, dir);
            if (actor == "goggles" && !child && StoryId == "goggles") DrawUncoveredHair(d, figure);
            if (actor == "hero") {
                if (mode == "scarf" || prop == "scarf") { d.PushOpacity(prop == "scarf" ? 1 : Math.Min(1, motionAge * 3)); DrawWornScarf(d, figure); d.Pop(); }
            }
            // Anchor for side marks, 26 to 49 units out from centre towards the facing side.
            double center = 90 + dir * Math.Min(49, Math.Max(26, figureWidth * .36)), hand = 173 - baseFigure * (child ? .4 : .45);
            // Rain was drawn before the figure; shelter is drawn here unless an umbrella is
            // already shown.
            if (prop == "rain" || prop == "shelter") { if (prop == "shelter" && !SharedUmbrella && !neighborWalking) DrawStageProp(d, prop, center, hand, dir); }
            else if (!string.IsNullOrEmpty(prop)) { if (actor == "hero" && prop == "scarf") { } else if (CameraOnTripod) { } else DrawCastProp(d, prop, figure); }
            if (mode == "panic") Tremble(d);
            if (mode == "tidy") Glint(d, 90 + dir * figureWidth * .3, 175 - baseFigure + 9 + glide * 2, .9);
            // Three bubbles of growing size behind the head.
            if (mode == "think") { double thoughtX = 90 - dir * Math.Min(51, figureWidth * .49); d.DrawEllipse(Ivory, Fine, new Point(thoughtX, 187 - baseFigure), 1.6, 1.6); d.DrawEllipse(Ivory, Fine, new Point(thoughtX - dir * 6, 182 - baseFigure), 2.4, 2.4); d.DrawEllipse(Ivory, Fine, new Point(thoughtX - dir * 14, 177 - baseFigure), 3.6, 3.6); }
            if (mode == "surprise" || mode == "wave" || mode == "point") { double mark = center + dir * 8, y = mode == "point" ? hand - 3 : 173 - baseFigure * .7; Line(d, GoldLine, mark, y, mark + dir * 6, y - 5); Line(d, GoldLine, mark + dir * 2, y + 5, mark + dir * 10, y + 4); if (mode == "surprise") Line(d, GoldLine, mark - dir * 3, y - 4, mark - dir, y - 11); }
            if (mode == "smile") { d.PushTransform(new TranslateTransform(90 + dir * Math.Min(50, figureWidth * .5 + 4), 185 - baseFigure + 2 * glide)); d.PushTransform(new ScaleTransform(.62, .62)); d.DrawGeometry(Rose, BrownLine, Heart); d.Pop(); d.Pop(); }
            if (mode == "sneeze") {
                double exhaled = 173 - baseFigure * (child ? .63 : .74), sourceX = 90 + dir * (figureWidth * .29 + 3), wave = Math.Pow(Math.Max(0, Math.Cos(t * 9)), 2);
                d.PushOpacity(.25 + .75 * wave);
                for (int i = 0; i < 3; i++) Line(d, BackLine, sourceX + dir * 4, exhaled + i * 3, sourceX + dir * (12 + i * 2), exhaled - 5 + i * 6);
                for (int i = 0; i < 3; i++) Line(d, BlueLine, sourceX + dir * 4, exhaled + i * 3, sourceX + dir * (12 + i * 2), exhaled - 5 + i * 6);
                d.Pop();
            }
            // Pops the scale, rotation and translation pushed before the figure.
            d.Pop(); d.Pop(); d.Pop();
        }
        /// <summary>
        /// Rain streaks in two side columns that fall with the clock and wrap every 147 units, then
        /// the canopy mirrored when the head is on the right.
        /// </summary>
        void DrawShelteringCat(DrawingContext d) {
            for (int i = 0; i < 10; i++) { double x = i % 2 == 0 ? 5 + i * 7 % 15 : 158 + i * 5 % 17, y = 4 + (clock * 62 + i * 21) % 147; Line(d, BackLine, x + 1, y, x - 1.5, y + 5); Line(d, RainLine, x + 1, y, x - 1.5, y + 5); }
            if (ShelterHeadOnRight) d.PushTransform(new ScaleTransform(-1, 1, 90, 0));
            DrawCatCanopy(d);
            if (ShelterHeadOnRight) d.Pop();
            Line(d, RainLine, 46, 31, 42, 27); Line(d, RainLine, 46, 26, 45, 22); Line(d, RainLine, 133, 31, 137, 27); Line(d, RainLine, 135, 33, 140, 33);
        }

        /// <summary>
        /// A zero hand point means the default spot 34 units out and 100 down; rain and shelter
        /// ignore the hand.
        /// </summary>
        void DrawStageProp(DrawingContext d, string kind, double handX, double handY, int side) {
            if (handX == 0 && handY == 0) { handX = 90 + side * 34; handY = 100; }
            double sway = Math.Sin(clock * 3.4);
            if (kind == "rain") {
                // Eight drops spread by i * 33 mod 136, falling with the clock and wrapping every
                // 91 units.
                for (int i = 0; i < 8; i++) { double x = 23 + i * 33 % 136, y = 13 + (clock * 48 + i * 17) % 91; Line(d, BackLine, x + 2, y - 4, x - 1, y + 2); Line(d, RainLine, x + 2, y - 4, x - 1, y + 2); }
                return;
            }
            if (kind == "shelter") {
                d.PushTransform(new TranslateTransform(90 + side * 17, 22 + sway)); d.PushTransform(new ScaleTransform(1.65, 1.2));
                d.DrawGeometry(Sky, BrownLine, Shelter); Line(d, BrownLine, -2, 5, -2, 20); Line(d, BrownLine, -2, 20, -5, 23);
                d.Pop(); d.Pop();
                return;
            }
            DrawObjectAt(d, kind, new Point(handX, handY), side, 1);
        }

        /// <summary>
        /// Cloth at the ear, mirrored for the right side, turning with Dab.
        /// </summary>
        void DrawEarWipe(DrawingContext d) {
            Point origin = ShelterHeadOnRight ? new Point(101, 149) : new Point(69, 105);
            d.PushTransform(new TranslateTransform(origin.X, origin.Y)); d.PushTransform(new ScaleTransform(ShelterHeadOnRight ? -1 : 1, 1)); d.PushTransform(new RotateTransform(-9 + 11 * Dab));
            d.DrawGeometry(Ivory, BrownLine, WipeCloth); Line(d, BlueLine, -12, 0, -8, -2); d.Pop(); d.Pop(); d.Pop();
        }
        /// <summary>
        /// Runs between 0 and 1 with the clock.
        /// </summary>
        double Dab { get { return .5 - .5 * Math.Cos(clock * 5); } }
        /// <summary>
        /// Draws the cat arch in three strokes with its face at the arch start; when wiping, the
        /// face eases over the first 1 / 3.5 time units to its wiping place.
        /// </summary>
        void DrawCatCanopy(DrawingContext d) {
            // ease is squared smoothstep input, clamped at 1 once clock reaches 1 / 3.5.
            double ease = WipingEar ? Math.Min(1, Math.Max(0, clock) * 3.5) : 0; ease *= ease * (3 - 2 * ease);
            double x = 29 + ease * (ShelterHeadOnRight ? 32 : 26), y = 114 + ease * ((ShelterHeadOnRight ? 133 : 96) - 114 + 1.4 * Dab);
            StreamGeometry arch = new StreamGeometry();
            using (StreamGeometryContext g = arch.Open()) {
                g.BeginFigure(new Point(x, y + 23), false, false);
                g.BezierTo(new Point(x - 4, y + 9), new Point(24, 82), new Point(45, 47), true, true);
                g.BezierTo(new Point(70, 2), new Point(119, 1), new Point(137, 52), true, true);
                g.BezierTo(new Point(149, 83), new Point(149, 132), new Point(146, 155), true, true);
            }
            arch.Freeze();
            d.DrawGeometry(CatWhite, CatEdge, CatTail);
            d.DrawGeometry(null, ArchOutline, arch); d.DrawGeometry(null, ArchFur, arch); d.PushTransform(new TranslateTransform(1.8, 2.7)); d.DrawGeometry(null, ArchShade, arch); d.Pop();
            d.DrawEllipse(CatWhite, CatEdge, new Point(147, 158), 7.5, 4.8); Line(d, PawLine, 148, 160, 149, 157.8);
            double width = 34 - (ShelterHeadOnRight ? 3 * ease : 0), height = width * shelterFace.PixelHeight / shelterFace.PixelWidth, faceX = x, faceY = y;
            d.DrawEllipse(CatWhite, CatEdge, new Point(faceX - 3, faceY + height - 1), 4.4, 5.4);
            d.DrawEllipse(CatWhite, CatEdge, new Point(faceX + 5, faceY + height - 2), 4, 5.8);
            d.DrawImage(shelterFace, new Rect(faceX - width / 2, faceY, width, height));
        }
        /// <summary>
        /// A small umbrella held above the head, its handle running to the kitten's side.
        /// </summary>
        void DrawKittenUmbrella(DrawingContext d, int side, double height, double width) {
            double x = 90 + width * (side > 0 ? .13 : -.20), floor = 173 - height * .28, handX = 90 + side * 31, handY = 173 - height - 5;
            Line(d, BrownLine, handX, handY - 7, x, floor);
            d.PushTransform(new TranslateTransform(handX, handY)); d.PushTransform(new ScaleTransform(.5, .62));
            d.DrawGeometry(Sky, BrownLine, Canopy); Line(d, BlueLine, 0, -24, -23, 1); Line(d, BlueLine, 0, -24, 28, 1); d.Pop(); d.Pop();
        }
        /// <summary>
        /// Draws this pet's half of an umbrella shared with a partner offset sideways; the handle
        /// sits midway and the canvas is clipped on the partner side of it.
        /// </summary>
        void DrawSharedUmbrella(DrawingContext d) {
            double handX = 90 + UmbrellaPartnerOffset / 2, side = UmbrellaCatOnRight ? 1 : -1;
            double split = Math.Max(0, Math.Min(CanvasWidth, handX));
            // A positive offset keeps the left of the split, otherwise the right; the extra .2
            // hides the join line.
            Rect visibleCat = UmbrellaPartnerOffset > 0 ? new Rect(0, 0, split + .2, CanvasHeight) : new Rect(split, 0, CanvasWidth - split, CanvasHeight);
            d.PushClip(new RectangleGeometry(visibleCat));
            d.PushTransform(new TranslateTransform(handX, 32 + UmbrellaYOffset));
            double postX = side * (Math.Abs(UmbrellaPartnerOffset) * .5 - 14), postBottom = 115;
            Line(d, BrownLine, 0, -17, postX, postBottom);
            // The single measured umbrella span still covers the whole seated width; only its fit grows.
            d.PushTransform(new ScaleTransform((Math.Abs(UmbrellaPartnerOffset) / 2 + 43) / 75.0, 1));
            d.DrawGeometry(Sky, BrownLine, Canopy); Line(d, BlueLine, 0, -25, -22, 0); Line(d, BlueLine, 0, -25, 28, 0);
            d.Pop();
            d.Pop(); d.Pop();
        }
        /// <summary>
        /// Periodic cubic Hermite interpolation of values over RunTimes, with tangents from
        /// neighbours that wrap round the cycle.
        /// </summary>
        static double RunTrack(double phase, double[] values) {
            int i = 0; while (i < RunTimes.Length - 2 && phase > RunTimes[i + 1]) i++;
            // Finds the segment containing phase; before and after wrap past the ends, skipping
            // the duplicated end key.
            double width = RunTimes[i + 1] - RunTimes[i], t = (phase - RunTimes[i]) / width; int n = RunTimes.Length - 1, before = i == 0 ? n - 1 : i - 1, after = i + 1 == n ? 1 : i + 2;
            double p0 = (values[i + 1] - values[before]) * width / (RunTimes[i + 1] - (RunTimes[before] - (i == 0 ? 1 : 0)));
            double p1 = (values[after] - values[i]) * width / (RunTimes[after] + (i + 1 == n ? 1 : 0) - RunTimes[i]), t2 = t * t, t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * values[i] + (t3 - 2 * t2 + t) * p0 + (-2 * t3 + 3 * t2) * values[i + 1] + (t3 - t2) * p1;
        }
        /// <summary>
        /// Returns a unit-length copy; Vector is a struct, so the argument is not changed.
        /// </summary>
        static Vector RunUnit(Vector v) { v.Normalize(); return v; }
        static Vector RunNormal(Vector v) { return new Vector(-v.Y, v.X); }
        static Point RunMix(Point a, Point b, double t) { return a + (b - a) * t; }
        /// <summary>
        /// Re-renders an atlas frame at its original place in a cell-sized bitmap, clipped by mask,
        /// so masks and ribbon rows use cell pixel coordinates.
        /// </summary>
        static BitmapSource AtlasCut(int index, Geometry mask, bool reversePrint = false) {
            CroppedBitmap source = (CroppedBitmap)atlas[index]; int cell = source.Source.PixelWidth / 3; DrawingVisual uncut = new DrawingVisual();
            using (DrawingContext d = uncut.RenderOpen()) { d.PushClip(mask); d.DrawImage(reversePrint ? facingPrint[index] : source, new Rect(source.SourceRect.X - index % 3 * cell, source.SourceRect.Y - index / 3 * cell, source.PixelWidth, source.PixelHeight)); d.Pop(); }
            RenderTargetBitmap bitmap = new RenderTargetBitmap(cell, cell, 96, 96, PixelFormats.Pbgra32); bitmap.Render(uncut); bitmap.Freeze(); return bitmap;
        }
        /// <summary>
        /// Builds the run inks once: face, coats for both facings, arms and legs, a darker far leg,
        /// and the walking ink.
        /// </summary>
        static void LoadRunnerInk() {
            if (runnerFace != null) return;
            LoadActionArt();
            runnerFace = AtlasCut(13, InkRunFace); youngFace = AtlasCut(0, InkYoungFace);
            runCoatRight = AtlasCut(13, InkRunCoat); runCoatLeft = AtlasCut(13, InkRunCoat, true);
            armNear = AtlasCut(13, InkNearArm); armFar = AtlasCut(13, InkFarArm); legInk = AtlasCut(14, InkLeg);
            farLegInk = ShadeWalkInk(legInk); PrepareWalkingInk();
        }
        /// <summary>
        /// Draws a 320-unit square cel scaled by sx and sy, with source point on dest and turned by
        /// angle.
        /// </summary>
        static void PaintCel(DrawingContext d, BitmapSource ink, Point source, Point dest, double sx, double sy, double angle) {
            d.PushTransform(new TranslateTransform(dest.X, dest.Y)); d.PushTransform(new RotateTransform(angle));
            d.DrawImage(ink, new Rect(-source.X * sx, -source.Y * sy, 320 * sx, 320 * sy));
            d.Pop(); d.Pop();
        }
        /// <summary>
        /// Warps the triangle a, b, c of the image onto A, B, C by an affine map; a degenerate
        /// source triangle draws nothing.
        /// </summary>
        static void PaintTriangle(DrawingContext d, BitmapSource img, Point a, Point b, Point c, Point A, Point B, Point C) {
            // This matrix takes the unit basis to the source triangle; its inverse followed by the
            // target matrix takes the source triangle to the target.
            Matrix map = new Matrix(b.X - a.X, b.Y - a.Y, c.X - a.X, c.Y - a.Y, a.X, a.Y);
            if (!map.HasInverse) return;
            map.Invert(); map.Append(new Matrix(B.X - A.X, B.Y - A.Y, C.X - A.X, C.Y - A.Y, A.X, A.Y));
            StreamGeometry tri = new StreamGeometry();
            using (StreamGeometryContext g = tri.Open()) { g.BeginFigure(a, true, true); g.LineTo(b, true, false); g.LineTo(c, true, false); }
            d.PushTransform(new MatrixTransform(map)); d.PushClip(tri); d.DrawImage(img, new Rect(0, 0, 320, 320)); d.Pop(); d.Pop();
        }
        /// <summary>
        /// Seven centre points along a, b, c, extended by radius at both ends, each offset both
        /// ways along the normal; 14 points in left-right pairs.
        /// </summary>
        static Point[] RibbonRows(Point a, Point b, Point c, double radius) {
            Vector d = RunUnit(b - a), e = RunUnit(c - b), f = RunUnit(d + e);
            Point[] mid = { a - d * radius, a, RunMix(a, b, .74), b, RunMix(b, c, .30), c, c + e * radius };
            Vector[] tan = { d, d, d, f, e, e, e };
            Point[] rows = new Point[mid.Length * 2];
            for (int i = 0; i < mid.Length; i++) { Vector offset = RunNormal(tan[i]) * radius; rows[2 * i] = mid[i] - offset; rows[2 * i + 1] = mid[i] + offset; }
            return rows;
        }
        /// <summary>
        /// Each pair of point pairs is a quad painted as two triangles.
        /// </summary>
        static void PaintRibbon(DrawingContext d, BitmapSource img, Point[] src, Point[] dst) {
            for (int i = 0; i < src.Length - 2; i += 2) { PaintTriangle(d, img, src[i], src[i + 1], src[i + 2], dst[i], dst[i + 1], dst[i + 2]); PaintTriangle(d, img, src[i + 2], src[i + 1], src[i + 3], dst[i + 2], dst[i + 1], dst[i + 3]); }
        }
        /// <summary>
        /// 0 degrees points straight down (+y).
        /// </summary>
        static Vector DownAngle(double deg) { double r = deg * Math.PI / 180; return new Vector(Math.Sin(r), Math.Cos(r)); }
        /// <summary>
        /// Turns a shoulder point and phase into an elbow and hand, then paints the arm ink along a
        /// ribbon through them.
        /// </summary>
        static void PaintedArm(DrawingContext d, Point shoulder, double p, double size, bool far) {
            double turn = p * 2 * Math.PI, shoulderAngle = -12 - 49 * Math.Cos(turn - .25) - 4 * Math.Sin(2 * turn - .25);
            double elbowAngle = shoulderAngle + 78 - 17 * Math.Cos(turn - .6);
            Point elbow = shoulder + DownAngle(shoulderAngle) * (far ? 15 : 19) * size, hand = elbow + DownAngle(elbowAngle) * (far ? 18.5 : 18) * size;
            PaintRibbon(d, far ? armFar : armNear, far ? FarArmRows : NearArmRows, RibbonRows(shoulder, elbow, hand, 10.5 * size));
        }
        /// <summary>
        /// Painted running leg: the foot slides back during stance to phase .36, then follows the
        /// natural tracks; the knee is solved from thigh and shin lengths.
        /// </summary>
        static void PaintedLeg(DrawingContext d, Point hip, double p, double stride, bool young, bool far) {
            double reach = young ? .46 : .56, footX = (p < .36 ? .18 - p : RunTrack(p, NaturalFootX)) * stride;
            double lift = p < .36 ? 0 : Math.Max(0, RunTrack(p, NaturalLift)) * stride, roll = RunTrack(p, NaturalRoll);
            double angle = roll * Math.PI / 180, unitY = Math.Sin(angle), unitX = Math.Cos(angle); double soleHalf = 0, shoeScale = young ? .4 : .47;
            foreach (Point edge in walkingSole) soleHalf = Math.Max(soleHalf, edge.X * unitY + edge.Y * unitX);
            double settlingStance = p < .36 ? 1 : 1 - EdgeEase(.36, .50, p) + EdgeEase(.88, 1, p);
            Point stance = new Point(90 + footX + settlingStance * unitY * soleHalf * shoeScale, 172 - lift - soleHalf * shoeScale);
            Vector reachLine = stance - hip, reachDirection = RunUnit(reachLine);
            double thigh = young ? 20.3 : 26.1, shin = young ? 20.1 : 26.7;
            // Distance along the hip-foot line to the knee by the law of cosines, capped at the
            // thigh length so the root stays defined.
            double along = Math.Min(thigh, (reachLine.LengthSquared + thigh * thigh - shin * shin) / (2 * reachLine.Length));
            // The knee bends to the negative normal side of the hip-foot line.
            Point knee = hip + reachDirection * along - RunNormal(reachDirection) * Math.Sqrt(Math.Max(0, thigh * thigh - along * along)), ankle = stance + new Vector(0, 2);
            Vector ankleDirection = RunUnit(stance - knee);
            d.DrawLine(far ? RearAnkle : FrontAnkle, stance - ankleDirection * 4, stance + new Vector(-unitY * 2, unitX * 2));
            d.PushTransform(new TranslateTransform(stance.X, stance.Y));
            d.PushTransform(new RotateTransform(roll));
            d.DrawImage(far ? walkFarShoe : walkShoe, new Rect(-19 * shoeScale, -8 * shoeScale, 50 * shoeScale, 35 * shoeScale));
            d.Pop(); d.Pop();
            PaintRibbon(d, far ? farLegInk : legInk, TrouserRows, RibbonRows(hip, knee, ankle, 17 * reach));
        }
        /// <summary>
        /// Draws one of 40 run frames per rig and facing, composing and freezing each the first
        /// time it is needed.
        /// </summary>
        void DrawRunningHero(DrawingContext d, double phase, double power, int dir) {
            LoadRunnerInk();
            // Nearest frame with wrap: phase .987 gives 39, and .99 gives 40, wrapped to 0.
            int frame = (int)Math.Floor(phase * 40 + .5) % 40, rig = child ? 1 : 0, mirror = dir < 0 ? 1 : 0;
            DrawingGroup cycle = paintedCycles[rig, mirror, frame];
            // Aliased edges keep the triangle joins of the ribbons from showing hairline gaps.
            if (cycle == null) { cycle = new DrawingGroup(); RenderOptions.SetEdgeMode(cycle, EdgeMode.Aliased);
                using (DrawingContext c = cycle.Open()) ComposeRun(c, frame / 40.0, child, dir < 0);
                cycle.Freeze(); paintedCycles[rig, mirror, frame] = cycle; }
            d.DrawDrawing(cycle);
        }
        /// <summary>
        /// Composes one run frame: far leg, near leg, an arm in far ink, the coat, an arm in near
        /// ink, then the head, all turned with the torso about the hip.
        /// </summary>
        static void ComposeRun(DrawingContext d, double p, bool young, bool left) {
            double turn = p * 2 * Math.PI, stride = RunningStrideLength(young), stoopSpine = Math.Cos(2 * turn - 1.25);
            double torsoY = (young ? 129 : 115.5) + (young ? 2.5 : 3.1) * stoopSpine;
            Point hip = new Point(86.3 + .7 * Math.Sin(2 * turn - .4), torsoY);
            double size = young ? .47 : .56, phase = (p + .5) % 1;
            if (left) d.PushTransform(new ScaleTransform(-1, 1, 90, 0));
            PaintedLeg(d, hip + new Vector(2.4, -1), phase, stride, young, true);
            PaintedLeg(d, hip + new Vector(-1.1, 0), p, stride, young, false);
            d.PushTransform(new RotateTransform(3 + 1.8 * Math.Sin(2 * turn - .55), hip.X, hip.Y));
            Point nearShoulder = hip + new Vector(24, -57) * size + new Vector(-1.4 * Math.Cos(turn), 0);
            double breathe = (1 + Math.Cos(phase * 2 * Math.PI)) * .5;
            nearShoulder += new Vector(-(young ? 7 : 11) * breathe, -2.0 * breathe);
            Point farShoulder = hip + new Vector(2, -60) * size + new Vector(1.65 * Math.Cos(turn), 0);
            PaintedArm(d, nearShoulder, phase, young ? .78 : .9, true);
            PaintCel(d, left ? runCoatLeft : runCoatRight, new Point(138, 188), hip, size, size, 0);
            PaintedArm(d, farShoulder, p, young ? .88 : 1, false);
            Point head = hip + new Vector(26, -65) * size; double headLean = -2.1 - 1.45 * Math.Sin(2 * turn - .95);
            if (young) PaintCel(d, youngFace, new Point(162, 117), head, .585, .56, headLean);
            else PaintCel(d, runnerFace, new Point(162, 122), head, .54, .54, headLean);
            d.Pop(); if (left) d.Pop();
        }
        /// <summary>
        /// Renders source through map and cut into a width by height bitmap.
        /// </summary>
        static BitmapSource WalkBitmap(BitmapSource source, Geometry cut, Matrix map, int width, int height) {
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext d = visual.RenderOpen()) { d.PushTransform(new MatrixTransform(map)); d.PushClip(cut); d.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight)); d.Pop(); d.Pop(); }
            RenderTargetBitmap target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32); target.Render(visual); target.Freeze(); return target;
        }
        /// <summary>
        /// Darkens the colour channels by 13 to 16% and keeps alpha; with premultiplied input the
        /// channels stay at or below alpha.
        /// </summary>
        static BitmapSource ShadeWalkInk(BitmapSource src) {
            int stride = src.PixelWidth * 4; byte[] pixels = new byte[stride * src.PixelHeight];
            src.CopyPixels(pixels, stride, 0);
            for (int i = 0; i < pixels.Length; i += 4) { pixels[i] = (byte)(pixels[i] * .87); pixels[i + 1] = (byte)(pixels[i + 1] * .84); pixels[i + 2] = (byte)(pixels[i + 2] * .84); }
            BitmapSource shaded = BitmapSource.Create(src.PixelWidth, src.PixelHeight, 96, 96, PixelFormats.Pbgra32, null, pixels, stride); shaded.Freeze(); return shaded;
        }
        /// <summary>
        /// Builds the trouser cloth from atlas frame 17 turned so the leg runs straight down from
        /// (32, 8), plus the shoe and its sole outline.
        /// </summary>
        static void PrepareWalkingInk() {
            if (walkPants != null) return;
            Point hip = new Point(66, 198); Vector down = new Vector(51, 80); down.Normalize(); Vector across = new Vector(down.Y, -down.X);
            // Sends the hip (66, 198) to (32, 8) and the down direction (51, 80) to +y.
            Matrix map = new Matrix(across.X, down.X, across.Y, down.Y, 32 - hip.X * across.X - hip.Y * across.Y, 8 - hip.X * down.X - hip.Y * down.Y);
            FormatConvertedBitmap pose = new FormatConvertedBitmap(atlas[17], PixelFormats.Bgra32, null, 0);
            int width = pose.PixelWidth; byte[] pixels = new byte[width * pose.PixelHeight * 4]; pose.CopyPixels(pixels, width * 4, 0);
            // A fixed block of pixels near the waist is filled with one flat colour before
            // cutting.
            for (int y = 188; y <= 208; y++) for (int x = 37; x < 98; x++) { int o = (y * width + x) * 4; pixels[o] = 94; pixels[o + 1] = 83; pixels[o + 2] = 88; }
            BitmapSource filled = BitmapSource.Create(width, pose.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
            walkPants = WalkBitmap(filled, WalkPant, map, 64, 116); walkFarPants = ShadeWalkInk(walkPants);
            frontCloth = new byte[64 * 116 * 4]; backCloth = new byte[frontCloth.Length];
            walkPants.CopyPixels(frontCloth, 64 * 4, 0); walkFarPants.CopyPixels(backCloth, 64 * 4, 0);
            walkShoe = WalkBitmap(atlas[21], WalkShoe, new Matrix(1, 0, 0, 1, -74, -270), 50, 35); walkFarShoe = ShadeWalkInk(walkShoe);
            byte[] shoe = new byte[50 * 35 * 4]; walkShoe.CopyPixels(shoe, 50 * 4, 0);
            List<Point> sole = new List<Point>();
            // For each shoe column, the lowest pixel with alpha 150 or more, relative to the
            // origin (19, 8) used when drawing the shoe.
            for (int x = 0; x < 50; x++) for (int y = 34; y >= 0; y--) if (shoe[(50 * y + x) * 4 + 3] >= 150) { sole.Add(new Point(x + .5 - 19, y + 1 - 8)); break; }
            walkingSole = sole.ToArray();
        }
        /// <summary>
        /// Tripod beside the figure, at most 57 units out, with the camera on top.
        /// </summary>
        void DrawTimerCamera(DrawingContext d, int side, double width) {
            double x = 90 + side * Math.Min(57, width * .5 + 20), y = 140; Line(d, Detail, x, y + 6, x, y + 18);
            Line(d, BrownLine, x, y + 12, x - 8, 172); Line(d, BrownLine, x, y + 12, x + 8, 172); Line(d, Detail, x, y + 14, x + 1, 170);
            DrawObjectAt(d, "camera", new Point(x, y), 1, .81);
        }

        /// <summary>
        /// Places the cast prop at the hand via PropPoint and redraws the fingers over it; scarf,
        /// butterfly, flying plane, goggles and a held map note use their own drawing.
        /// </summary>
        void DrawCastProp(DrawingContext d, string kind, PropFigure f) {
            Point hand = HandSource(f), h = PropPoint(f, hand.X, hand.Y); int side = Outer(h);
            if (kind == "scarf") { DrawOfferedScarf(d, f, h); return; }
            if (kind == "butterfly") { DrawButterflyBeat(d, f); return; }
            if (kind == "plane" && (current == "hop" || current == "duck" || current == "wave")) { DrawFlyingPlane(d, f); return; }
            if (actor == "goggles" && child && (kind == "goggles" || kind == "goggles-reflection")) { if (kind == "goggles-reflection") WornReflection(d, f); return; }
            if (kind == "map" && f.Action >= 15 && f.Action <= 17) {
                Point note = PropPoint(f, .48, .552);
                d.PushTransform(new TranslateTransform(note.X, note.Y)); d.PushTransform(new RotateTransform(f.Flipped ? -15 : 15));
                d.DrawRoundedRectangle(Cream, Detail, new Rect(-4, -7, 8, 8), .6, .6); Line(d, MapFold, 0, -7, 0, .5); Line(d, BlueLine, -2, -4, 2, -2); d.Pop(); d.Pop(); return;
            }
            // Per-kind distance out from the hand, towards Outer's side.
            double offset = kind == "map" ? 14 : kind == "photo" ? 11.5 : kind.StartsWith("goggles") ? 13 : kind == "camera" ? 9 : kind == "plane" ? 9 : kind == "cookie" ? 5.7 : 0;
            double lift = kind == "map" ? 3.6 : kind == "photo" ? 3 : kind == "cup" ? -1.3 : kind == "cookie" ? 2 : 0;
            // The cup always sits 6 units on the outer side of the hand, facing left.
            if (kind == "cup") { side = -1; offset = -6; }
            Point p = new Point(h.X + offset * side, h.Y - lift);
            if (kind == "cup" && current == "sip") {
                Point mouth = PropPoint(f, child ? .536 : .491, child ? .371 : .253), refill = new Point(p.X + side * 1.8, p.Y - 5.6);
                Line(d, Detail, refill.X, refill.Y, refill.X, mouth.Y + 2); Line(d, Detail, refill.X, mouth.Y + 2, mouth.X, mouth.Y + .5);
            }
            DrawObjectAt(d, kind, p, side, 1);
            RestoreFingers(d, f, hand, h, side);
        }

        /// <summary>
        /// Butterfly position by actor and mode: on the flower actor, near the figure in surprise,
        /// at the offered hand, or circling the shoulder.
        /// </summary>
        void DrawButterflyBeat(DrawingContext d, PropFigure f) {
            Point p; double scale;
            if (actor == "flower") { p = PropPoint(f, child ? .695 : .733, child ? .19 : .137); p.Offset(3.2, -2.4); scale = .52; }
            else if (current == "surprise") { p = f.Action == 3 ? PropPoint(f, .45, .239) : PropPoint(f, .471, .409); p.Offset(2.4, -1.3); scale = .38; }
            else if (current == "offer") { p = PropPoint(f, .045, .301); p.Offset(-1.8, -2.5); scale = .6; }
            else { Point shoulder = PropPoint(f, .5, .24); p = new Point(shoulder.X + f.Side * (22 - 11 * Math.Sin(clock * 2.2)), shoulder.Y - 9 + 7 * Math.Cos(clock * 3)); scale = .66; }
            DrawObjectAt(d, "butterfly", p, f.Side, scale);
        }
        /// <summary>
        /// The plane crosses from 49 units on one side to 23 on the other as the clock goes from 0
        /// to 2.6, staying at least 20 (hop) or 11 units from the top.
        /// </summary>
        void DrawFlyingPlane(DrawingContext d, PropFigure f) {
            double workPhase = Math.Max(0, Math.Min(1, clock / 2.6));
            Point hand = PropPoint(f, .5, 0);
            double direction = current == "duck" ? -f.Side : f.Side, floor = current == "hop" ? 20 : 11;
            Point p = new Point(90 + direction * (49 - 72 * workPhase), Math.Max(floor, hand.Y - 9 - 4 * Math.Sin(workPhase * Math.PI)));
            int side = direction > 0 ? -1 : 1;
            Line(d, Detail, p.X - side * 15, p.Y + 3, p.X - side * 21, p.Y + 4.5);
            Line(d, BlueLine, p.X - side * 20, p.Y + 1, p.X - side * 27, p.Y + 2);
            DrawObjectAt(d, "plane", p, side, .74);
        }
        /// <summary>
        /// Paper at the tool tip with 2 strokes when erasing, or 3 to 6 with power when drawing.
        /// </summary>
        void DrawWorkingProp(DrawingContext d, bool erasing, PropFigure f) {
            Point tip = erasing ? PropPoint(f, .143, .312) : PropPoint(f, .016, .378);
            d.PushTransform(new TranslateTransform(tip.X + 5, tip.Y + 2)); d.PushTransform(new ScaleTransform(.59, .59));
            d.DrawGeometry(Ivory, Detail, Paper);
            for (int i = 0; i < (erasing ? 2 : 3 + (int)(strength * 3)); i++) Line(d, i % 2 == 0 ? BlueLine : Detail, -9 + i * .8, 1 + i * .68, 3 + i * .65, -2 + i * .67);
            d.Pop(); d.Pop();
        }


        /// <summary>
        /// Face for the photo: a crop of atlas frame 7 when sleepy, otherwise the top of the role's
        /// cast art by its head fraction; the adult cat uses a fixed corner crop.
        /// </summary>
        static BitmapSource PhotoFace(string role, bool young, bool sleepy) {
            if (sleepy) { LoadActionArt(); return Region(atlas[7], .035, 0, .9, .42); }
            string name = "cast-" + (young ? "child" : "adult") + "-" + role + ".png";
            using (Stream data = typeof(PetArt).Assembly.GetManifestResourceStream(name)) {
                if (data == null) throw new FileNotFoundException("相片缺少角色立绘", name);
                BitmapImage image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = data; image.EndInit(); image.Freeze();
                BitmapSource clean = CropInk(image, new Int32Rect(0, 0, image.PixelWidth, image.PixelHeight));
                if (role == "cat" && !young) return Region(clean, 0, 0, .17, .55);
                // Crop each face to its own head height so the album faces come out the same size.
                double fraction = HeadFractions[Array.IndexOf(AlbumCast, role)] * (young ? 1.22 : 1);
                // Example: adult hero .37 of the height; child hero .37 * 1.22 = .451.
                return Region(clean, 0, 0, 1, Math.Min(1, fraction));
            }
        }
        /// <summary>
        /// Photo bitmap cached by age and style: the album shows all 12 cast faces in 4 by 3, the
        /// plain photo two faces side by side.
        /// </summary>
        BitmapSource Snapshot(bool album) { int scene = child ? 0 : 1, style = album ? 1 : 0; if (Snapshots[scene, style] != null) return Snapshots[scene, style];
            DrawingVisual photo = new DrawingVisual();
            using (DrawingContext d = photo.RenderOpen()) {
                d.DrawRectangle(album ? Sky : Cream, null, new Rect(0, 0, 132, 78)); d.DrawEllipse(album ? Leaf : PaperShade, null, new Point(64, 90), 100, 42);
                string[] cast = album ? AlbumCast : new[] { "hero", "ponytail" }; int columns = album ? 4 : 2, rows = album ? 3 : 1;
                for (int i = 0; i < cast.Length; i++) {
                    BitmapSource face = PhotoFace(cast[i], child, child && !album && i == 0);
                    // Each face fits its cell keeping aspect, centred across and standing on the
                    // cell bottom.
                    double cell = 132d / columns, well = 78d / rows, fit = Math.Min(cell / face.PixelWidth, well / face.PixelHeight), drawn = face.PixelWidth * fit, drawnHeight = face.PixelHeight * fit;
                    d.DrawImage(face, new Rect(cell * (i % columns) + (cell - drawn) / 2, well * (1 + i / columns) - drawnHeight, drawn, drawnHeight));
                }
            }
            RenderTargetBitmap target = new RenderTargetBitmap(132, 78, 96, 96, PixelFormats.Pbgra32); target.Render(photo); target.Freeze(); Snapshots[scene, style] = target; return target; }
        /// <summary>
        /// Draws one prop shape centred at point and scaled; side mirrors the cup and plane.
        /// </summary>
        void DrawObjectAt(DrawingContext d, string kind, Point point, int side, double scale) {
            d.PushTransform(new TranslateTransform(point.X, point.Y)); d.PushTransform(new ScaleTransform(scale, scale));
            switch (kind) {
                case "map":
                    d.DrawGeometry(Cream, BrownLine, MapSheet);
                    d.DrawGeometry(PaperShade, null, FarFold);
                    d.DrawGeometry(Lake, null, GuideRiver);
                    Line(d, Detail, -10, 6, -3, 1); Line(d, Detail, -3, 1, 5, -2); Line(d, Detail, 5, -2, 10, -7);
                    Line(d, Highlight, -1, -2, 1.4, 2); Line(d, Highlight, .5, -2.8, 2.8, 1.2); Line(d, MapFold, -5, -12, -5, 8); Line(d, MapFold, 5, -9, 5, 11);
                    d.DrawEllipse(Rose, Detail, new Point(10, -6), 1.6, 1.6); break;
                case "photo":
                    d.PushTransform(new RotateTransform(side * 5)); d.DrawRoundedRectangle(Ivory, Detail, new Rect(-13, -9.5, 26, 20.5), 1, 1);
                    d.DrawImage(Snapshot(StoryId == "album"), new Rect(-11.4, -8, 22.8, 14)); Line(d, MapFold, -9, 8, -3, 8); d.Pop(); break;
                case "goggles": case "goggles-reflection":
                    d.DrawRoundedRectangle(Ink, Detail, new Rect(-16, -3.5, 32, 5.5), 2.2, 2.2); d.DrawGeometry(Sky, Fine, LensFace);
                    if (kind == "goggles-reflection") { d.PushClip(LensFace); d.DrawGeometry(Honey, Detail, ReflectedFringe); d.Pop(); }
                    d.DrawRoundedRectangle(HairLight, Detail, new Rect(13.1, -2.8, 3.4, 4.3), .8, .8); Line(d, Highlight, -11, 0, -8, -3); Line(d, Highlight, 7, .3, 9.6, -2.3); Line(d, MapFold, -2.5, -3.9, .1, -4.8); break;
                case "camera":
                    d.DrawGeometry(Ink, Detail, CameraTop); d.DrawRoundedRectangle(Ink, Detail, new Rect(-11, -6.8, 22, 14), 2.3, 2.3); d.DrawRoundedRectangle(Aqua, null, new Rect(-9.7, -3.5, 19.4, 9.1), 1.4, 1.4); d.DrawEllipse(Ivory, Detail, new Point(1.2, .3), 5.5, 5.5); d.DrawEllipse(Ink, null, new Point(1.2, .3), 3.5, 3.5); d.DrawEllipse(Sky, null, new Point(2.2, -.8), 1.1, 1.1); d.DrawRoundedRectangle(Ivory, null, new Rect(5.7, -5.7, 3.5, 2.1), .4, .4);
                    if (CameraOnTripod && Math.Sin(clock * 7) > 0) d.DrawEllipse(Rose, null, new Point(-7, -4), 1, 1); break;
                case "butterfly":
                    double beat = .53 + .47 * Math.Abs(Math.Sin(clock * 8)); d.PushTransform(new ScaleTransform(beat * .74, .74));
                    for (int i = 0; i < 2; i++) { d.PushTransform(new ScaleTransform(i == 0 ? 1 : -1, 1)); d.DrawGeometry(Honey, Detail, Wing); d.DrawEllipse(Rose, null, new Point(-6, -3.8), 2.2, 1.5); d.Pop(); }
                    Line(d, Detail, 0, -2.5, 0, 4); Line(d, Detail, 0, -2.5, 2, -4.5); d.Pop(); break;
                case "cookie":
                    bool half = !child && current == "smile"; d.PushTransform(new ScaleTransform(.73, .73));
                    if (half) d.DrawGeometry(Honey, Detail, HalfBiscuit); else d.DrawEllipse(Honey, Detail, new Point(0, 0), 9.8, 9);
                    d.DrawEllipse(Tea, null, new Point(4.4, -3.8), 1.8, 1.4); d.DrawEllipse(Tea, null, new Point(3.5, 3.7), 1.4, 1.3); if (!half) d.DrawEllipse(Tea, null, new Point(-4.7, .4), 1.9, 1.6); d.Pop(); break;
                case "cup":
                    d.PushTransform(new ScaleTransform(side * .77, .77));
                    d.DrawEllipse(null, BrownLine, new Point(9.4, -.1), 4.6, 4.3); d.DrawGeometry(Ivory, Detail, CupBody); d.DrawEllipse(Tea, Detail, new Point(-.4, -5.8), 9.1, 2.2); Line(d, BlueLine, -5.3, 4.9, 4.3, 4.9); d.Pop(); break;
                case "plane":
                    d.PushTransform(new ScaleTransform(side * .8, .8)); d.DrawGeometry(Ivory, Detail, PlaneWing); d.DrawGeometry(Sky, Detail, PlaneShade); Line(d, Detail, -2, 2, 17, -9); d.Pop(); break;
            }
            d.Pop(); d.Pop();
        }

        /// <summary>
        /// Software raster for one strolling leg: 152 by 132 pixels at 192 DPI, so 2 pixels per
        /// canvas unit over a 76 by 66 area starting 38 units left of the leg and at y 106.
        /// </summary>
        sealed class WalkSurface {
            const int W = 152, H = 132;
            double left, top;
            readonly byte[] pixels = new byte[W * H * 4];
            readonly WriteableBitmap bitmap = new WriteableBitmap(W, H, 192, 192, PixelFormats.Pbgra32, null);
            internal void Begin(double x) { left = Math.Floor(x) - 38; top = 106; Array.Clear(pixels, 0, pixels.Length); }
            /// <summary>
            /// Fills the triangle a, b, c with cloth sampled bilinearly from sa, sb, sc, using
            /// barycentric coordinates stepped per pixel.
            /// </summary>
            internal void BandTriangle(byte[] ink, Point a, Point b, Point c, Point sa, Point sb, Point sc) {
                a = new Point((a.X - left) * 2, (a.Y - top) * 2); b = new Point((b.X - left) * 2, (b.Y - top) * 2); c = new Point((c.X - left) * 2, (c.Y - top) * 2);
                Vector ab = b - a, ac = c - a; double det = ab.X * ac.Y - ab.Y * ac.X;
                // Nearly flat triangles are skipped, since their inverse would blow up.
                if (Math.Abs(det) < .001) return;
                Vector sab = sb - sa, sac = sc - sa;
                // Inverse of the 2 by 2 edge matrix: how u and v change per pixel step in x and y.
                double uX = ac.Y / det, vX = -ab.Y / det, uY = -ac.X / det, vY = ab.X / det;
                int minX = Math.Max(0, (int)Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X)))), maxX = Math.Min(W - 1, (int)Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))));
                int minY = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y)))), maxY = Math.Min(H - 1, (int)Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))));
                for (int y = minY; y <= maxY; y++) {
                    double u = uX * (minX + .5 - a.X) + uY * (y + .5 - a.Y), v = vX * (minX + .5 - a.X) + vY * (y + .5 - a.Y);
                    for (int x = minX; x <= maxX; x++, u += uX, v += vX) {
                        // The small tolerance fills pixels on shared edges so neighbouring
                        // triangles leave no gaps.
                        if (u < -1e-5 || v < -1e-5 || u + v > 1.00001) continue;
                        double sx = sa.X + u * sab.X + v * sac.X - .5, sy = sa.Y + u * sab.Y + v * sac.Y - .5;
                        int ix = (int)Math.Floor(sx), iy = (int)Math.Floor(sy);
                        // Keeping ix below 63 and iy below 115 leaves room for the right and lower
                        // samples in the 64 by 116 cloth.
                        if (ix < 0 || iy < 0 || ix >= 63 || iy >= 115) continue;
                        double fx = sx - ix, fy = sy - iy; int from = (iy * 64 + ix) * 4, to = (y * W + x) * 4;
                        for (int channel = 0; channel < 4; channel++) {
                            double upper = ink[from + channel] + fx * (ink[from + 4 + channel] - ink[from + channel]);
                            // 256 bytes is one cloth row of 64 pixels.
                            double lower = ink[from + 256 + channel] + fx * (ink[from + 260 + channel] - ink[from + 256 + channel]);
                            // Later triangles overwrite earlier ones where they overlap.
                            pixels[to + channel] = (byte)(upper + (lower - upper) * fy + .5);
                        }
                    }
                }
            }
            internal void Display(DrawingContext d) {
                bitmap.WritePixels(new Int32Rect(0, 0, W, H), pixels, W * 4, 0);
                // 152 by 132 pixels drawn as 76 by 66 units, matching the factor of 2 in
                // BandTriangle.
                d.DrawImage(bitmap, new Rect(left, top, 76, 66));
            }
        }

        /// <summary>
        /// Where and how a figure was drawn, as produced by FigureForProps and read by PropPoint
        /// and the prop methods.
        /// </summary>
        struct PropFigure {
            internal Rect Bounds;
            internal bool Seated, Flipped;
            internal double TopBody, Chair;
            internal int Action, Side;
        }
    }
}
