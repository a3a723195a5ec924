/*
 * Shows a task editor inside a cloud-shaped, topmost, transparent WPF bubble, and keeps a task
 * list in an XML file. When the editor's content changes, the window flags a re-measure and raises
 * LayoutRequested. Follow then takes the screen, head point, clearance and cast rectangle, sizes
 * the window, picks the trail side and hands the trail to CloudDrawing, which redraws a cached
 * cloud plus two dots. TaskStore loads once when constructed. Each later change goes through
 * Update, which takes an exclusive lock file, re-reads the file from disk, applies the change,
 * writes only when the change reports one, and refreshes Items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;

namespace ComicDesk {
  /// <summary>
  /// Borderless, non-activating window whose size and position are set only in Follow; the editor's
  /// measured height is cached between calls.
  /// </summary>
  internal sealed class TaskBubbleWindow : Window {
    /// <summary>
    /// Strip reserved for the two-dot trail. It is added to the width for side trails and to the
    /// height for top or bottom trails.
    /// </summary>
    private const double TrailSpace = 23;
    /// <summary>
    /// Horizontal padding between the cloud edge and the editor, applied on both sides, so a 326 px
    /// bubble leaves 266 px of content width.
    /// </summary>
    private const double PadX = 30;
    private const double PadY = 16;
    /// <summary>
    /// Edge of the bubble the dots leave from. Follow starts from Bottom and falls back to the
    /// others.
    /// </summary>
    private enum Trail { Bottom, Left, Right, Top }
    private readonly TaskStore store;
    internal readonly TaskBubbleContent Editor;
    private readonly Border contentFrame;
    private readonly CloudDrawing drawing;
    /// <summary>
    /// Starts true so the first Follow measures the editor before sizing anything.
    /// </summary>
    private bool measureNeeded = true;
    /// <summary>
    /// Collapses several QueueMeasure calls into a single dispatcher callback.
    /// </summary>
    private bool layoutPending;
    private double measuredWidth;
    private double measuredHeight;
    /// <summary>
    /// Snapshot of the last Follow inputs, used to skip repeat calls and to hold clearance steady.
    /// </summary>
    private Rect previousScreen;
    private Rect previousCast;
    private Point previousHead;
    private double previousClearance;
    internal event Action LayoutRequested;

    internal TaskBubbleWindow(Window owner, TaskStore store) {
      this.store = store;
      Title = "桌边来客 · 待办";
      Owner = owner;
      WindowStyle = WindowStyle.None;
      ResizeMode = ResizeMode.NoResize;
      AllowsTransparency = true;
      Background = Brushes.Transparent;
      Topmost = true;
      ShowInTaskbar = false;
      ShowActivated = false;
      WindowStartupLocation = WindowStartupLocation.Manual;
      UseLayoutRounding = true;
      Editor = new TaskBubbleContent(store);
      // The drawing sits under the editor in the Grid and ignores hit testing, so the mouse
      // reaches the editor.
      drawing = new CloudDrawing { IsHitTestVisible = false };
      contentFrame = new Border {
        Child = Editor,
        VerticalAlignment = VerticalAlignment.Center
      };
      var root = new Grid();
      root.Children.Add(drawing);
      root.Children.Add(contentFrame);
      Content = root;
      SourceInitialized += delegate { NativeDesktop.MarkTaskBubble(this, Editor); };
      // Raises LayoutRequested at once, then again through QueueMeasure after the editor's own
      // layout has run.
      Editor.ContentChanged += delegate {
        measureNeeded = true;
        NativeDesktop.MarkTaskBubble(this, Editor);
        if (LayoutRequested != null) LayoutRequested();
        QueueMeasure();
      };
      Loaded += delegate { QueueMeasure(); };
    }

    /// <summary>
    /// Posts at Loaded priority, which runs after pending render work. It re-flags measurement and
    /// raises LayoutRequested only while the window is visible.
    /// </summary>
    private void QueueMeasure() {
      if (layoutPending) return;
      layoutPending = true;
      Dispatcher.BeginInvoke(new Action(delegate {
        layoutPending = false;
        measureNeeded = true;
        if (IsVisible && LayoutRequested != null) LayoutRequested();
      }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e) {
      // WPF reports Alt+F4 as Key.System with SystemKey F4. Marking it handled keeps the bubble
      // from closing from the keyboard.
      if (e.Key == Key.System && e.SystemKey == Key.F4) {
        e.Handled = true;
        return;
      }
      base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// The bubble's bottom edge, including its trail, is placed at the clearance y value. Cast is
    /// the rectangle the side and top placements keep clear of.
    /// </summary>
    internal void Follow(Rect screen, Point head, double clearance, Rect cast) {
      // While the user works in the bubble and the head stays put,
      // keep the previous clearance so the bubble does not jump.
      if (previousHead == head && previousScreen == screen &&
        (IsMouseOver || Editor.IsEditing || Editor.IsReordering))
        clearance = previousClearance;
      // Nothing changed and no re-measure is flagged, so the window keeps its current bounds.
      if (!measureNeeded && previousScreen == screen && previousHead == head &&
        previousClearance == clearance && previousCast == cast) return;
      previousScreen = screen;
      previousHead = head;
      previousClearance = clearance;
      previousCast = cast;
      // The bubble keeps its measured size; only the trail follows the head.
      double availableWidth = Math.Max(1, screen.Width - 6);
      // With no tasks, no editing and no load error, the bubble shrinks to 86 px; otherwise it is
      // 326 px, both capped by the screen.
      bool emptyLook = store.Items.Count == 0 && !Editor.IsEditing &&
        string.IsNullOrEmpty(store.LoadError);
      double bubbleWidth = Math.Min(availableWidth, emptyLook ? 86 : 326);
      double contentWidth = Math.Max(1, bubbleWidth - 2 * PadX);
      // Measures with unbounded height. For example, a desired height of 100.4 gives Ceiling 101
      // plus 32 padding, so 133.
      if (measureNeeded || measuredWidth != bubbleWidth) {
        Editor.Measure(new Size(contentWidth, double.PositiveInfinity));
        measuredHeight = Math.Ceiling(Editor.DesiredSize.Height) + 2 * PadY;
        measuredWidth = bubbleWidth;
        measureNeeded = false;
      }
      // Caps the paper so paper plus trail fits the screen height minus 6. On a 600 px screen the
      // cap is 571.
      double paperHeight = Math.Min(measuredHeight, Math.Max(1, screen.Height - 6 - TrailSpace));
      double frameWidth = bubbleWidth;
      double frameHeight = paperHeight + TrailSpace;
      // Prefer the bottom trail, then a side trail, then the top one.
      double idealLeft = head.X - bubbleWidth * (head.X > screen.Left + screen.Width / 2 ? 0.62 : 0.38);
      double idealTop = clearance - frameHeight;
      Trail trail = Trail.Bottom;
      double spaceLeft, spaceRight;
      // The bubble does not fit above the head, so it tries beside the cast rectangle. That needs
      // bubbleWidth plus TrailSpace of room.
      if (idealTop < screen.Top + 3) {
        spaceLeft = cast.Left - screen.Left - 3;
        spaceRight = screen.Right - 3 - cast.Right;
        if (Math.Max(spaceLeft, spaceRight) >= bubbleWidth + TrailSpace) {
          // Takes the wider side. More room on the left puts the bubble left of the cast with its
          // trail on the Right edge; a tie puts it on the right.
          bool right = spaceLeft > spaceRight;
          trail = right ? Trail.Right : Trail.Left;
          frameWidth = bubbleWidth + TrailSpace;
          frameHeight = paperHeight;
          idealLeft = right ? cast.Left - frameWidth : cast.Right;
          // Places the head 48% of the way down the frame.
          idealTop = head.Y - frameHeight * 0.48;
        } else { trail = Trail.Top; idealTop = cast.Bottom; }
      }
      // Clip gets bounds that keep the frame 3 px inside the screen. Rounding puts the window on
      // whole pixels.
      double left = Math.Round(PetApp.Clip(idealLeft, screen.Left + 3, screen.Right - frameWidth - 3));
      double top = Math.Round(PetApp.Clip(idealTop, screen.Top + 3, screen.Bottom - frameHeight - 3));
      // Aim is measured in window coordinates along the trail edge: vertical for side trails,
      // horizontal for top and bottom.
      double aim = trail == Trail.Left || trail == Trail.Right ? head.Y - top : head.X - left;
      // Padding grows by TrailSpace on the trail side, so the editor stays over the cloud and not
      // over the dots.
      var margin = new Thickness(
        PadX + (trail == Trail.Left ? TrailSpace : 0), PadY + (trail == Trail.Top ? TrailSpace : 0),
        PadX + (trail == Trail.Right ? TrailSpace : 0), PadY + (trail == Trail.Bottom ? TrailSpace : 0));
      // Each property is assigned only when it differs, so an unchanged layout sets nothing.
      if (contentFrame.Margin != margin) contentFrame.Margin = margin;
      if (Width != frameWidth) Width = frameWidth;
      if (Height != frameHeight) Height = frameHeight;
      if (Left != left) Left = left;
      if (Top != top) Top = top;
      drawing.SetTrail(trail, aim);
    }

    /// <summary>
    /// Cloud-shaped balloon with a trail of two dots pointing toward the pet.
    /// </summary>
    private sealed class CloudDrawing : FrameworkElement {
      /// <summary>
      /// Static pens and brushes shared by every drawing.
      /// </summary>
      private static readonly Pen Ink = new Pen(
        new SolidColorBrush(Color.FromRgb(29, 35, 58)), 1.35);
      private static readonly Pen SparkInk = new Pen(
        Ink.Brush, 0.95) { LineJoin = PenLineJoin.Round };
      private static readonly Brush OffsetBlue = new SolidColorBrush(
        Color.FromRgb(199, 213, 255));
      private static readonly Brush DotBlue = new SolidColorBrush(
        Color.FromRgb(175, 196, 248));
      private Trail trail;
      private double aim;
      /// <summary>
      /// Key and result of the cached cloud drawing, rebuilt only when the paper size changes.
      /// </summary>
      private Size cachedSize;
      private DrawingGroup paper;

      internal void SetTrail(Trail value, double target) {
        // Aim changes under half a pixel on the same trail skip the redraw.
        if (trail == value && Math.Abs(aim - target) < 0.5) return;
        trail = value; aim = target; InvalidateVisual();
      }

      /// <summary>
      /// Control points are in unit coordinates. X scales with the width. The top and bottom 34% of
      /// y map to a fixed cap, at most 52 px, and the middle 32% stretches. So on tall bubbles the
      /// bumps keep their size. With height 200 the cap is 52: y 0.17 gives 26, and y 0.5 gives 52
      /// + 0.16·96/0.32 = 100.
      /// </summary>
      private static StreamGeometry Outline(double width, double height) {
        double cap = Math.Min(52, height * 0.34);
        Func<double, double, Point> p = delegate(double x, double y) {
          double clippedY = y <= 0.34 ? y * cap / 0.34 :
            y >= 0.66 ? height - (1 - y) * cap / 0.34 :
            cap + (y - 0.34) * (height - 2 * cap) / 0.32;
          return new Point(x * width, clippedY);
        };
        var geometry = new StreamGeometry();
        using (StreamGeometryContext c = geometry.Open()) {
          // The figure starts and ends at the same point. It is filled and closed. Points slightly
          // outside 0..1 let the bumps bulge past the box.
          c.BeginFigure(p(0.076, 0.17), true, true);
          c.BezierTo(p(0.097, 0.035), p(0.180, -0.002), p(0.267, 0.060), true, true);
          c.BezierTo(p(0.337, -0.009), p(0.425, -0.016), p(0.495, 0.049), true, true);
          c.BezierTo(p(0.568, -0.009), p(0.659, -0.011), p(0.725, 0.054), true, true);
          c.BezierTo(p(0.812, -0.006), p(0.899, 0.030), p(0.909, 0.124), true, true);
          c.BezierTo(p(0.988, 0.147), p(1.018, 0.306), p(0.968, 0.458), true, true);
          c.BezierTo(p(1.033, 0.627), p(0.995, 0.835), p(0.930, 0.871), true, true);
          c.BezierTo(p(0.910, 0.965), p(0.838, 0.993), p(0.764, 0.949), true, true);
          c.BezierTo(p(0.690, 1.014), p(0.592, 1.005), p(0.504, 0.953), true, true);
          c.BezierTo(p(0.424, 1.014), p(0.307, 1.016), p(0.254, 0.945), true, true);
          c.BezierTo(p(0.153, 1.024), p(0.047, 0.949), p(0.012, 0.818), true, true);
          c.BezierTo(p(-0.012, 0.722), p(0.006, 0.605), p(0.040, 0.534), true, true);
          c.BezierTo(p(-0.014, 0.410), p(-0.003, 0.256), p(0.076, 0.170), true, true);
        }
        geometry.Freeze();
        return geometry;
      }

      /// <summary>
      /// Four-pointed star. Each curve bends through a control point close to the centre, giving
      /// concave sides between the tips at (x±rx, y) and (x, y±ry).
      /// </summary>
      private static void DrawSpark(DrawingContext dc, double x, double y, double rx, double ry) {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext c = geometry.Open()) {
          c.BeginFigure(new Point(x, y - ry), true, true);
          c.QuadraticBezierTo(new Point(x + .060 * rx, y - .100 * ry), new Point(x + rx, y), true, false);
          c.QuadraticBezierTo(new Point(x + .080 * rx, y + .100 * ry), new Point(x, y + ry), true, false);
          c.QuadraticBezierTo(new Point(x - .060 * rx, y + .100 * ry), new Point(x - rx, y), true, false);
          c.QuadraticBezierTo(new Point(x - .080 * rx, y - .100 * ry), new Point(x, y - ry), true, false);
        }
        dc.DrawGeometry(Brushes.White, SparkInk, geometry);
      }

      /// <summary>
      /// Dots on a 2.55 px grid in the bottom-left corner, with alternate rows shifted half a step.
      /// Score falls from about 1 at the corner to 0 along x/right + y/bottom = 1. Since score
      /// drops as x grows, the row stops at the first non-positive score. With right 66 and bottom
      /// 46, the first dot scores about 0.953 and gets radius about 0.84.
      /// </summary>
      private static void DrawHalftone(DrawingContext dc, double w, double h) {
        double right = Math.Min(66, w * .20), bottom = Math.Min(46, h * .34);
        for (int row = 0; row * 2.55 < bottom; row++) {
          double y = (row + .5) * 2.55;
          for (double x = 2.55 * (row % 2 == 0 ? .5 : 1); x < right; x += 2.55) {
            double score = 1 - x / right - y / bottom;
            if (score <= 0) break;
            double radius = .18 + .68 * Math.Sqrt(score);
            dc.DrawEllipse(DotBlue, null, new Point(x, h - y), radius, radius);
          }
        }
      }

      /// <summary>
      /// Layers, in order: a blue copy shifted by (1.4, 1.7), a white fill, halftone clipped to the
      /// cloud, the outline, then sparks. Sparks scale against a 200×95 reference, capped at 1. The
      /// second spark needs width ≥ 150 and scale &gt; .55.
      /// </summary>
      private static DrawingGroup DrawPaper(double w, double h) {
        var group = new DrawingGroup();
        Geometry bubble = Outline(w, h);
        using (DrawingContext dc = group.Open()) {
          dc.PushTransform(new TranslateTransform(1.4, 1.7));
          dc.DrawGeometry(OffsetBlue, null, bubble);
          dc.Pop();
          dc.DrawGeometry(Brushes.White, null, bubble);
          dc.PushClip(bubble);
          DrawHalftone(dc, w, h);
          dc.Pop();
          dc.DrawGeometry(null, Ink, bubble);
          double scale = Math.Min(1, Math.Min(w / 200, h / 95));
          if (scale > .35) DrawSpark(dc, .953 * w, 5.8 * scale, 4.6 * scale, 5.0 * scale);
          if (w >= 150 && scale > .55)
            DrawSpark(dc, .984 * w, 11 * scale, 2.4 * scale, 3.0 * scale);
        }
        group.Freeze();
        return group;
      }

      protected override void OnRender(DrawingContext dc) {
        bool side = trail == Trail.Left || trail == Trail.Right;
        // The paper area is the element size minus the trail strip. Below 4 px in either direction
        // nothing is drawn.
        double w = ActualWidth - (side ? TrailSpace : 0), h = ActualHeight - (side ? 0 : TrailSpace);
        if (w < 4 || h < 4) return;
        var size = new Size(w, h);
        if (paper == null || size != cachedSize) {
          // The paper is drawn 4 px smaller and offset by 1 px, plus the strip when the trail is
          // on the left or top.
          cachedSize = size; paper = DrawPaper(w - 4, h - 4);
        }
        dc.PushTransform(new TranslateTransform(
          1 + (trail == Trail.Left ? TrailSpace : 0), 1 + (trail == Trail.Top ? TrailSpace : 0)));
        dc.DrawDrawing(paper);
        dc.Pop();
        // Aim is kept 8 px from both ends. The larger first dot moves 8 px toward the middle, kept
        // 13 px from the ends. With end 326 and aim 300: clipped is 300, so the first dot is at
        // 292 and the second at 300.
        double end = side ? h : w;
        double clipped = PetApp.Clip(aim, 8, end - 8);
        double towardOpposite = clipped > end / 2 ? -8 : 8;
        double sideAim = PetApp.Clip(clipped + towardOpposite, 8 + 5, end - 8 - 5);
        Point first, second;
        // Dots sit 6 and 17 px out from the paper's trail edge into the strip. Direction −1 points
        // left or up for the Left and Top trails.
        if (side) {
          double baseX = trail == Trail.Left ? TrailSpace : w;
          double direction = trail == Trail.Left ? -1 : 1;
          first = new Point(baseX + direction * 6, sideAim);
          second = new Point(baseX + direction * 17, clipped);
        } else {
          double baseY = trail == Trail.Top ? TrailSpace : h;
          double direction = trail == Trail.Top ? -1 : 1;
          first = new Point(sideAim, baseY + direction * 6);
          second = new Point(clipped, baseY + direction * 17);
        }
        dc.DrawEllipse(Brushes.White, Ink, first, 5.2, 3.8);
        dc.DrawEllipse(Brushes.White, Ink, second, 2.9, 2.25);
      }
    }
  }
  /// <summary>
  /// Immutable task; a null due becomes an empty string.
  /// </summary>
  internal sealed class PetTask {
    internal Guid Id { get; private set; }
    internal string Title { get; private set; }
    internal string Due { get; private set; }
    internal PetTask(Guid id, string title, string due) {
      Id = id;
      Title = title;
      Due = due ?? string.Empty;
    }
  }

  internal enum TaskEditResult { Saved, Missing, Conflict }

  /// <summary>
  /// Items is a read-only snapshot, replaced after every Update and never changed in place.
  /// </summary>
  internal sealed class TaskStore {
    private readonly string file;
    internal System.Collections.Generic.IList<PetTask> Items { get; private set; }
    internal string LoadError { get; private set; }
    /// <summary>
    /// A missing file gives an empty list with no error. An unreadable file sets LoadError and
    /// tries the .bak copy, and a failing backup read is ignored. If no backup list is found, the
    /// list is empty and LoadError stays.
    /// </summary>
    internal TaskStore(string directory) {
      file = System.IO.Path.Combine(directory, "tasks.xml");
      List<PetTask> loaded;
      try { loaded = Read(file); }
      catch (IOException) {
        LoadError = "作业清单暂时无法读取，请检查 tasks.xml。";
        loaded = null;
        try { loaded = Read(file + ".bak"); } catch (IOException) { }
        if (loaded != null) LoadError += " 当前显示上次备份。";
      }
      Items = (loaded ?? new List<PetTask>()).AsReadOnly();
    }
    /// <summary>
    /// The title is trimmed by ValidateFields but due is stored as given. New tasks go to the end.
    /// </summary>
    internal void Add(string title, string due) {
      title = ValidateFields(title, due);
      Update(delegate(List<PetTask> tasks) {
        tasks.Add(new PetTask(Guid.NewGuid(), title, due));
        return true;
      });
    }

    /// <summary>
    /// Each part is checked, and then the joined title is checked again. The step goes first in the
    /// list with no due.
    /// </summary>
    internal void AddNextStep(string task, string step) {
      string safeStep = ValidateFields(step, "");
      string safeTask = ValidateFields(task, "");
      string title = ValidateFields("下一步｜" + safeTask + "：" + safeStep, "");
      Update(delegate(List<PetTask> tasks) {
        tasks.Insert(0, new PetTask(Guid.NewGuid(), title, ""));
        return true;
      });
    }
    /// <summary>
    /// Original is the copy the user started from. A missing id returns Missing. An
    /// already-matching current value returns Saved without writing. A current value different from
    /// original returns Conflict. Otherwise the task is replaced in place with its id kept.
    /// </summary>
    internal TaskEditResult Edit(PetTask original, string title, string due) {
      title = ValidateFields(title, due);
      due = due ?? string.Empty;
      var result = TaskEditResult.Missing;
      Update(delegate(List<PetTask> tasks) {
        int index = tasks.FindIndex(t => t.Id == original.Id);
        if (index < 0) return false;
        var current = tasks[index];
        if (current.Title == title && current.Due == due) { result = TaskEditResult.Saved; return false; }
        if (current.Title != original.Title || current.Due != original.Due) {
          result = TaskEditResult.Conflict;
          return false;
        }
        tasks[index] = new PetTask(current.Id, title, due);
        result = TaskEditResult.Saved;
        return true;
      });
      return result;
    }
    /// <summary>
    /// Throws ArgumentException before any file access for a blank title or characters XML cannot
    /// hold. Returns the trimmed title.
    /// </summary>
    private static string ValidateFields(string title, string due) {
      if (string.IsNullOrWhiteSpace(title)) throw new ArgumentException("请填写 Task。");
      try { XmlConvert.VerifyXmlChars(title); }
      catch (XmlException) { throw new ArgumentException("Task 含有无法保存的字符。"); }
      try { XmlConvert.VerifyXmlChars(due ?? string.Empty); }
      catch (XmlException) { throw new ArgumentException("DDL 含有无法保存的字符。"); }
      return title.Trim();
    }
    internal void Complete(Guid id) {
      Update(delegate(List<PetTask> tasks) {
        // Writes only when at least one task with the id was removed.
        return tasks.RemoveAll(delegate(PetTask t) { return t.Id == id; }) != 0;
      });
    }
    internal void Move(Guid id, int newIndex) {
      Update(delegate(List<PetTask> tasks) {
        int oldIndex = tasks.FindIndex(t => t.Id == id);
        if (oldIndex < 0) return false;
        // The target is clamped into range; with 3 tasks, newIndex 10 becomes 2.
        newIndex = Math.Max(0, Math.Min(tasks.Count - 1, newIndex));
        if (oldIndex == newIndex) return false;
        var task = tasks[oldIndex];
        tasks.RemoveAt(oldIndex);
        tasks.Insert(newIndex, task);
        return true;
      });
    }
    /// <summary>
    /// The lock file is opened with FileShare.None, so a concurrent Update fails with IOException
    /// instead of waiting. The list is re-read under the lock, so other writers' changes are kept.
    /// Items and LoadError refresh even when the change writes nothing. File errors are rethrown as
    /// IOException with a readable message.
    /// </summary>
    private void Update(Func<List<PetTask>, bool> change) {
      try {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
        using (var sharedLock = new FileStream(file + ".lock", FileMode.OpenOrCreate,
          FileAccess.Write, FileShare.None)) {
          List<PetTask> original = Read(file);
          var tasks = original ?? new List<PetTask>();
          if (change(tasks)) Write(tasks, original != null);
          Items = tasks.AsReadOnly();
          LoadError = null;
        }
      } catch (IOException e) {
        throw new IOException("未能更新作业清单，请检查 tasks.xml 后重试。", e);
      } catch (UnauthorizedAccessException e) {
        throw new IOException("无法写入作业清单，请检查文件权限。", e);
      }
    }
    /// <summary>
    /// DTDs and external resolution are off. A missing file or directory returns null. Any bad
    /// root, version, child node, id (32 hex digits, non-empty, unique), missing due attribute or
    /// blank text fails the whole file with IOException. Titles are not trimmed on read.
    /// </summary>
    private static List<PetTask> Read(string path) {
      try {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
          XmlResolver = null };
        var document = new XmlDocument { XmlResolver = null };
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
          FileShare.Read | FileShare.Delete))
        using (XmlReader reader = XmlReader.Create(stream, settings)) document.Load(reader);
        var root = document.DocumentElement;
        string version = root == null ? null : root.GetAttribute("version");
        if ((version != "1" && version != "2") || root.Name != "Tasks")
          throw new IOException("无法识别作业清单格式。");
        var tasks = new List<PetTask>();
        var ids = new HashSet<Guid>();
        foreach (XmlNode child in root.ChildNodes) {
          var item = child as XmlElement;
          Guid guid;
          if (item == null || item.Name != "Task" || item.SelectSingleNode("*") != null ||
            !Guid.TryParseExact(item.GetAttribute("id"), "N", out guid) || guid == Guid.Empty ||
            !ids.Add(guid) || !item.HasAttribute("due") ||
            string.IsNullOrWhiteSpace(item.InnerText))
            throw new IOException("作业清单内容有误。");
          tasks.Add(new PetTask(guid, item.InnerText, item.GetAttribute("due")));
        }
        return tasks;
      } catch (FileNotFoundException) {
        return null;
      } catch (DirectoryNotFoundException) {
        return null;
      } catch (UnauthorizedAccessException e) {
        throw new IOException("无法读取作业清单。", e);
      } catch (XmlException e) {
        throw new IOException("作业清单内容有误。", e);
      }
    }
    /// <summary>
    /// Writes to a uniquely named temp file, flushed to disk, then swaps it in. File.Replace keeps
    /// the previous file as .bak; Move is used when no file existed. The final Delete clears any
    /// temp file left behind.
    /// </summary>
    private void Write(List<PetTask> tasks, bool replace) {
      string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try {
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
          FileShare.None)) {
          var settings = new XmlWriterSettings {
            Encoding = new UTF8Encoding(false), Indent = true,
            NewLineHandling = NewLineHandling.Entitize };
          using (XmlWriter writer = XmlWriter.Create(stream, settings)) {
            writer.WriteStartElement("Tasks");
            writer.WriteAttributeString("version", "2");
            foreach (var task in tasks) {
              writer.WriteStartElement("Task");
              writer.WriteAttributeString("id", task.Id.ToString("N"));
              writer.WriteAttributeString("due", task.Due);
              writer.WriteString(task.Title);
              writer.WriteEndElement();
            }
            writer.WriteEndElement();
          }
          stream.Flush(true);
        }
        if (replace) File.Replace(temporary, file, file + ".bak");
        else File.Move(temporary, file);
      } finally { try { File.Delete(temporary); } catch (IOException) { }
        catch (UnauthorizedAccessException) { } }
    }
  }

}
