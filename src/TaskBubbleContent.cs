/*
 * A WPF control that shows a task list backed by a TaskStore, with an inline editor for adding or
 * editing a task, completion checkboxes, and reordering by drag or by arrow keys. Each store
 * change goes through Save, which turns any exception into the error line, and RefreshRows then
 * rebuilds the rows from store.Items and raises ContentChanged so the host can resize. Editor
 * state is editingTask plus the two text boxes, with addTitle and addDue holding an unfinished add
 * draft while an existing task is edited. CaptureHiddenDraft and RestoreHiddenDraft turn that
 * state into a dot-separated string and back. Drag state is set in BeginDrag, moved by
 * IndicateTarget and AutoScroll, and cleared in EndDrag.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ComicDesk {
internal sealed class TaskBubbleContent : UserControl {
    /// <summary>
    /// Fixed height of an ordinary row, the unit for the list's six-row maximum height, and the
    /// step AutoScroll scrolls by.
    /// </summary>
    const double RowHeight = 26.0;
    static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x17, 0x1C, 0x2D));
    static readonly Brush DateInk = new SolidColorBrush(Color.FromRgb(0x49, 0x65, 0x82));
    static readonly Brush DatePaper = new SolidColorBrush(Color.FromRgb(0xEA, 0xF2, 0xFC));
    /// <summary>
    /// Parsed once when the type is initialized; controls look templates up by key, and the Input
    /// template keeps PART_ContentHost because a TextBox shows its text there.
    /// </summary>
    static readonly ResourceDictionary Shapes = (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
        "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
        " <ControlTemplate x:Key='Add' TargetType='Button'>" +
        "  <Grid Background='Transparent'><Ellipse x:Name='Edge' Width='18' Height='18' Stroke='#7486CA' StrokeThickness='1.45' Fill='#FAFCFF'/>" +
        "   <Path x:Name='Plus' Width='10' Height='10' HorizontalAlignment='Center' VerticalAlignment='Center'" +
        "    Data='M1,5 L9,5 M5,1 L5,9' Stroke='#7486CA' StrokeThickness='1.45' StrokeStartLineCap='Round' StrokeEndLineCap='Round'/></Grid>" +
        "  <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Edge' Property='Fill' Value='#EAF0FF'/></Trigger>" +
        "   <Trigger Property='IsPressed' Value='True'><Setter TargetName='Edge' Property='Fill' Value='#DDE6FB'/></Trigger>" +
        "   <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Edge' Property='Stroke' Value='#485D9D'/>" +
        "    <Setter TargetName='Plus' Property='Stroke' Value='#485D9D'/></Trigger></ControlTemplate.Triggers>" +
        " </ControlTemplate>" +
        " <ControlTemplate x:Key='Complete' TargetType='CheckBox'>" +
        "  <Grid Background='Transparent'><Rectangle x:Name='Edge' Width='14' Height='14' RadiusX='3.4' RadiusY='3.4' Stroke='#35436E' StrokeThickness='1.4' Fill='White'/></Grid>" +
        "  <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Edge' Property='Fill' Value='#EDF2FE'/></Trigger>" +
        "   <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Edge' Property='Fill' Value='#EDF2FE'/>" +
        "    <Setter TargetName='Edge' Property='Stroke' Value='#5269AE'/></Trigger></ControlTemplate.Triggers>" +
        " </ControlTemplate>" +
        " <ControlTemplate x:Key='Grip' TargetType='Thumb'>" +
        "  <Grid Background='Transparent'><Path x:Name='Dots' Fill='#73889B' Width='8' Height='12' HorizontalAlignment='Center' VerticalAlignment='Center'>" +
        "  <Path.Data><GeometryGroup><EllipseGeometry Center='2,2' RadiusX='1.15' RadiusY='1.15'/><EllipseGeometry Center='6,2' RadiusX='1.15' RadiusY='1.15'/>" +
        "   <EllipseGeometry Center='2,6' RadiusX='1.15' RadiusY='1.15'/><EllipseGeometry Center='6,6' RadiusX='1.15' RadiusY='1.15'/>" +
        "   <EllipseGeometry Center='2,10' RadiusX='1.15' RadiusY='1.15'/><EllipseGeometry Center='6,10' RadiusX='1.15' RadiusY='1.15'/></GeometryGroup></Path.Data></Path></Grid>" +
        "  <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Dots' Property='Fill' Value='#4A638A'/></Trigger>" +
        "   <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Dots' Property='Fill' Value='#425B9D'/></Trigger></ControlTemplate.Triggers>" +
        " </ControlTemplate>" +
        " <ControlTemplate x:Key='Input' TargetType='TextBox'>" +
        "  <Border x:Name='Edge' Background='White' BorderBrush='#A3B1C8' BorderThickness='1' CornerRadius='5'>" +
        "   <ScrollViewer x:Name='PART_ContentHost' Margin='4,0' VerticalAlignment='Center' Focusable='False'/></Border>" +
        "  <ControlTemplate.Triggers><Trigger Property='IsKeyboardFocusWithin' Value='True'>" +
        "   <Setter TargetName='Edge' Property='BorderBrush' Value='#536AA8'/></Trigger></ControlTemplate.Triggers>" +
        " </ControlTemplate>" +
        " <ControlTemplate x:Key='Submit' TargetType='Button'>" +
        "  <Border x:Name='Pill' Background='#49609B' CornerRadius='7' Padding='7,2' BorderThickness='1' BorderBrush='Transparent'>" +
        "   <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
        "  <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Pill' Property='Background' Value='#384D86'/></Trigger>" +
        "  <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Pill' Property='BorderBrush' Value='#253350'/></Trigger></ControlTemplate.Triggers>" +
        " </ControlTemplate>" +
        "</ResourceDictionary>");

    readonly TaskStore store;
    readonly StackPanel rows = new StackPanel();
    readonly ScrollViewer list;
    readonly Grid editor = new Grid();
    readonly TextBox title = new TextBox();
    readonly TextBox due = new TextBox();
    readonly Button submit = new Button();
    readonly Button cancel = new Button();
    /// <summary>
    /// Null means the editor adds a new task; otherwise it edits this task, and its Title and Due
    /// are the values that HasEditChanges and store.Edit compare against.
    /// </summary>
    PetTask editingTask;
    /// <summary>
    /// Holds the add-mode text while an existing task is being edited, so CloseEdit can put it back
    /// into the boxes.
    /// </summary>
    string addTitle = "", addDue = "";
    readonly TextBlock error = new TextBlock();
    /// <summary>
    /// Runs only while a drag is held; each tick may scroll the list by one row.
    /// </summary>
    readonly DispatcherTimer dragScroll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
    Thumb heldGrip;
    /// <summary>
    /// Row indexes of the dragged row and of its current drop target, both -1 when no drag is held.
    /// </summary>
    int fromIndex = -1, targetIndex = -1;
    /// <summary>
    /// Pointer Y relative to the list viewport, updated on each DragDelta and read by AutoScroll to
    /// decide whether to scroll.
    /// </summary>
    double pointerInViewport;
    /// <summary>
    /// True between the start of an IME composition and its text input, so Enter and Escape pressed
    /// during composition are left to the IME.
    /// </summary>
    bool composing;
    /// <summary>
    /// Thin line placed inside the target row during a drag to show where the dragged row will
    /// land.
    /// </summary>
    readonly Border reorderCue = new Border {
        Height = 2, CornerRadius = new CornerRadius(1),
        Background = new SolidColorBrush(Color.FromRgb(0x7E, 0x93, 0xCC)), IsHitTestVisible = false };
    internal event Action ContentChanged;
    internal bool IsEditing { get { return editor.Visibility == Visibility.Visible; } }
    internal bool IsEditingExisting { get { return IsEditing && editingTask != null; } }
    internal bool IsReordering { get { return heldGrip != null; } }

    /// <summary>
    /// Edit mode gives eight fields: "E", the id, stored title, stored due, edited title, edited
    /// due, and the held add title and due. Otherwise three fields: "1" or "0" for whether the
    /// editor is open, then title and due. Returns null when the editor is closed and both boxes
    /// are empty. Base64 output never contains '.', so splitting on dots gives back exactly these
    /// fields, and an empty string encodes to an empty field.
    /// </summary>
    internal string CaptureHiddenDraft() {
        if (editingTask != null) {
            return "E." + editingTask.Id.ToString("N") + "." + Encode(editingTask.Title) + "." +
                Encode(editingTask.Due) + "." + Encode(title.Text) + "." + Encode(due.Text) + "." +
                Encode(addTitle) + "." + Encode(addDue);
        }
        if (!IsEditing && title.Text.Length == 0 && due.Text.Length == 0) return null;
        return (IsEditing ? "1" : "0") + "." + Encode(title.Text) + "." + Encode(due.Text);
    }
    static string Encode(string value) {
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
    }
    static string Decode(string value) {
        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }
    /// <summary>
    /// Null, empty, or unknown shapes return without changing anything. Every field is decoded
    /// before any state is set, so a FormatException from bad Base64 also leaves the control
    /// unchanged. The edit branch rebuilds the task from its saved stored title and due, so
    /// HasEditChanges and store.Edit compare against those values rather than whatever the store
    /// holds now.
    /// </summary>
    internal void RestoreHiddenDraft(string draft) {
        if (string.IsNullOrEmpty(draft)) return;
        string[] fields = draft.Split('.');
        try {
            if (fields.Length == 8 && fields[0] == "E") {
                Guid id;
                // An id that does not parse, or the empty Guid, rejects the whole draft.
                if (!Guid.TryParseExact(fields[1], "N", out id) || id == Guid.Empty) return;
                string oldTitle = Decode(fields[2]), oldDue = Decode(fields[3]);
                string newTitle = Decode(fields[4]), newDue = Decode(fields[5]);
                string heldTitle = Decode(fields[6]), heldDue = Decode(fields[7]);
                SetTarget(new PetTask(id, oldTitle, oldDue));
                addTitle = heldTitle; addDue = heldDue;
                title.Text = newTitle; due.Text = newDue;
                editor.Visibility = Visibility.Visible;
            } else if (fields.Length == 3 && (fields[0] == "1" || fields[0] == "0")) {
                string restoredTitle = Decode(fields[1]), restoredDue = Decode(fields[2]);
                SetTarget(null);
                title.Text = restoredTitle; due.Text = restoredDue;
                editor.Visibility = fields[0] == "1" ? Visibility.Visible : Visibility.Collapsed;
            } else return;
            NotifyLayout();
        } catch (FormatException) { }
    }

    /// <summary>
    /// Builds the list, the editor, and the error line in one vertical panel, then fills the rows
    /// and shows any error the store reported while loading.
    /// </summary>
    internal TaskBubbleContent(TaskStore store) {
        this.store = store;
        FontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI");
        FontSize = 12;
        Foreground = Ink;
        UseLayoutRounding = true;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Six rows give a 156-DIP maximum before scrolling starts. CanContentScroll false makes
        // scrolling pixel-based, so VerticalOffset is in DIPs and matches AutoScroll's steps of
        // RowHeight.
        list = new ScrollViewer {
            Content = rows,
            MaxHeight = RowHeight * 6,
            CanContentScroll = false,
            Focusable = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Identify(list, "TaskList", "待办清单");
        StackPanel panel = new StackPanel();
        panel.Children.Add(list);
        BuildEditor();
        panel.Children.Add(editor);

        error.TextWrapping = TextWrapping.Wrap;
        error.FontSize = 11;
        error.Foreground = Ink;
        error.Margin = new Thickness(2, 3, 2, 0);
        error.Visibility = Visibility.Collapsed;
        Identify(error, "TaskError", "输入提示");
        panel.Children.Add(error);
        Content = panel;
        dragScroll.Tick += delegate { AutoScroll(); };
        Unloaded += delegate { dragScroll.Stop(); };
        // Registered with handledEventsToo so composition is tracked even when the text box has
        // already handled the event.
        editor.AddHandler(TextCompositionManager.PreviewTextInputStartEvent,
            new TextCompositionEventHandler(delegate { composing = true; }), true);
        editor.AddHandler(TextCompositionManager.PreviewTextInputEvent,
            new TextCompositionEventHandler(delegate { composing = false; }), true);
        // Losing focus clears the flag, so a composition that never finished cannot keep blocking
        // Enter and Escape.
        editor.LostKeyboardFocus += delegate { composing = false; };
        // Preview stage, so Enter and Escape reach this handler before the focused text box acts
        // on them.
        PreviewKeyDown += OnContentKeyDown;
        RefreshRows();
        ShowError(store.LoadError);
    }

    static void Identify(FrameworkElement control, string id, string name) {
        AutomationProperties.SetAutomationId(control, id);
        AutomationProperties.SetName(control, name);
    }

    static void Place(Grid grid, UIElement element, int column, int row) {
        Grid.SetColumn(element, column);
        Grid.SetRow(element, row);
        grid.Children.Add(element);
    }

    static TextBlock Label(string text) {
        return new TextBlock {
            Text = text, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Ink };
    }

    void NotifyLayout() { if (ContentChanged != null) ContentChanged(); }
    /// <summary>
    /// A null or empty message hides the line; either way the host is told the layout may have
    /// changed.
    /// </summary>
    void ShowError(string message) {
        error.Text = message ?? "";
        error.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        NotifyLayout();
    }

    /// <summary>
    /// Row 0 holds a separator across all columns, row 1 the title box and cancel button, row 2 the
    /// due box and submit button; only column 1 stretches.
    /// </summary>
    void BuildEditor() {
        editor.Visibility = Visibility.Collapsed;
        editor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        editor.ColumnDefinitions.Add(new ColumnDefinition());
        editor.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int i = 0; i < 3; i++) editor.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Border separator = new Border {
            Height = 1, Background = DatePaper, Margin = new Thickness(2, 3, 2, 4) };
        Grid.SetColumnSpan(separator, 3); Place(editor, separator, 0, 0);
        TextBlock taskLabel = Label("Task"), dueLabel = Label("DDL");
        taskLabel.Margin = dueLabel.Margin = new Thickness(2, 0, 7, 0);
        Place(editor, taskLabel, 0, 1); Place(editor, dueLabel, 0, 2);
        foreach (TextBox box in new[] { title, due }) {
            box.Height = 23; box.Margin = new Thickness(0, 1, 0, 1);
            box.Template = (ControlTemplate)Shapes["Input"]; box.Foreground = Ink;
        }
        Identify(title, "TaskTitleInput", "Task");
        Identify(due, "TaskDueInput", "DDL");
        Place(editor, title, 1, 1); Place(editor, due, 1, 2);
        submit.Foreground = Brushes.White;
        submit.Cursor = Cursors.Hand;
        submit.Margin = new Thickness(5, 1, 0, 1);
        submit.Template = (ControlTemplate)Shapes["Submit"];
        submit.Click += delegate { Submit(); };
        Place(editor, submit, 2, 2);
        cancel.Content = "取消";
        cancel.Cursor = Cursors.Hand;
        cancel.Foreground = Ink;
        cancel.Background = Brushes.Transparent;
        cancel.BorderThickness = new Thickness(0);
        cancel.Margin = new Thickness(5, 1, 0, 1);
        Identify(cancel, "TaskCancelEdit", "取消");
        cancel.Click += delegate { CloseEdit(); };
        Place(editor, cancel, 2, 1);
        // Starts in add mode, which sets the submit label and hides cancel.
        SetTarget(null);
    }

    /// <summary>
    /// Switches between add and edit mode: the submit label and its automation name follow the
    /// mode, and cancel shows only when an existing task is being edited.
    /// </summary>
    void SetTarget(PetTask task) {
        editingTask = task;
        string action = task == null ? "添加" : "保存";
        submit.Content = action;
        Identify(submit, "TaskSubmit", action);
        cancel.Visibility = task == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// In add mode the button toggles the editor. While an existing task is edited it refuses with
    /// a message if there are unsaved changes; otherwise it closes that edit, which restores the
    /// held add draft, and opens the editor in add mode.
    /// </summary>
    Button AddButton() {
        Button button = new Button {
            Template = (ControlTemplate)Shapes["Add"], Cursor = Cursors.Hand,
            Width = 24, Height = RowHeight, ToolTip = "添加作业" };
        Identify(button, "TaskAddToggle", "添加作业");
        button.Click += delegate {
            if (editingTask == null) { SetEditing(!IsEditing); return; }
            if (HasEditChanges()) { ShowError("请先保存或取消当前修改。"); return; }
            CloseEdit(); SetEditing(true);
        };
        return button;
    }

    bool HasEditChanges() {
        return editingTask != null && (title.Text != editingTask.Title || due.Text != editingTask.Due);
    }
    /// <summary>
    /// Ignored during a drag. Choosing the task already being edited only reopens the editor.
    /// Unsaved changes to another task block the switch. Leaving add mode first stashes its text in
    /// addTitle and addDue.
    /// </summary>
    void EditRow(PetTask task) {
        if (IsReordering) return;
        if (editingTask != null && editingTask.Id == task.Id) { SetEditing(true); return; }
        if (HasEditChanges()) { ShowError("请先保存或取消当前修改。"); return; }
        if (editingTask == null) { addTitle = title.Text; addDue = due.Text; }
        SetTarget(task); title.Text = task.Title; due.Text = task.Due; SetEditing(true);
    }
    /// <summary>
    /// Puts the stashed add draft back into the boxes, empties the stash, and closes the editor.
    /// </summary>
    void CloseEdit() {
        SetTarget(null); title.Text = addTitle; due.Text = addDue; addTitle = addDue = "";
        SetEditing(false);
    }
    /// <summary>
    /// Replaces any shown message with the store's load error, or hides it. Focus is posted at
    /// Input priority so it runs after the visibility change, and is checked again because the
    /// editor may have closed by then.
    /// </summary>
    void SetEditing(bool open) {
        editor.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        ShowError(store.LoadError);
        if (open) Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate {
            if (IsVisible && IsEditing) { title.Focus(); Keyboard.Focus(title); }
        }));
    }
    /// <summary>
    /// Escape during a drag cancels the drag before anything else. Otherwise keys are ignored while
    /// the editor is closed or an IME is composing. Escape in add mode only hides the editor and
    /// keeps its text; in edit mode it returns to the add draft. Enter submits only when one of the
    /// two boxes has focus.
    /// </summary>
    void OnContentKeyDown(object sender, KeyEventArgs e) {
        if (e.Key == Key.Escape && IsReordering) { heldGrip.CancelDrag(); e.Handled = true; return; }
        if (!IsEditing || composing || e.Key == Key.ImeProcessed) return;
        if (e.Key == Key.Escape) {
            if (editingTask == null) SetEditing(false); else CloseEdit(); e.Handled = true;
        } else if (e.Key == Key.Return && (title.IsKeyboardFocused || due.IsKeyboardFocused)) {
            e.Handled = true; Submit();
        }
    }
    /// <summary>
    /// A blank or whitespace-only title is refused. In edit mode only a Saved result closes the
    /// editor; Missing or other results keep the draft open with a message, and the rows are
    /// refreshed to show what the store now holds. In add mode success clears and hides the editor
    /// and scrolls to the end.
    /// </summary>
    void Submit() {
        if (string.IsNullOrWhiteSpace(title.Text)) {
            ShowError("请填写 Task。"); title.Focus(); return; }
        if (editingTask != null) {
            TaskEditResult result = TaskEditResult.Missing;
            if (!Save(delegate { result = store.Edit(editingTask, title.Text, due.Text); })) return;
            if (result == TaskEditResult.Saved) CloseEdit();
            else ShowError(result == TaskEditResult.Missing
                ? "这条备忘录已被删除。可复制草稿后取消。"
                : "这条备忘录已在别处修改。可复制草稿，取消后重新打开。");
            RefreshRows(); return;
        } else {
            if (!Save(delegate { store.Add(title.Text, due.Text); })) return;
            title.Clear(); due.Clear(); SetEditing(false);
        }
        RefreshRows(); list.ScrollToEnd();
    }
    /// <summary>
    /// Any exception from the change becomes the shown message and the result is false; success
    /// clears the message, including a shown load error.
    /// </summary>
    bool Save(Action change) {
        try { change(); } catch (Exception error) { ShowError(error.Message); return false; }
        ShowError(null); return true;
    }
    /// <summary>
    /// Returns false if the dialog is not accepted or the store rejects the step; on success the
    /// list is rebuilt and scrolled to the top.
    /// </summary>
    internal bool OpenStudyCoach(Window owner) {
        StudyCoach dialog = new StudyCoach(owner);
        if (dialog.ShowDialog() != true) return false;
        if (!Save(delegate { store.AddNextStep(dialog.AcceptedTask, dialog.AcceptedStep); })) return false;
        RefreshRows();
        list.ScrollToTop(); return true;
    }
    /// <summary>
    /// Rebuilds every row from the store and restores the previous scroll offset. Only the last row
    /// gets the add button, and an empty store shows a lone add button in place of rows.
    /// </summary>
    void RefreshRows() {
        double scroll = list.VerticalOffset;
        rows.Children.Clear();
        for (int i = 0; i < store.Items.Count; i++) rows.Children.Add(MakeRow(store.Items[i], i == store.Items.Count - 1));
        if (store.Items.Count == 0) rows.Children.Add(AddButton());
        list.ScrollToVerticalOffset(scroll);
        NotifyLayout();
    }

    /// <summary>
    /// Titles starting with the next-step prefix get no fixed height and wrap, so the row grows;
    /// other rows stay RowHeight and trim with an ellipsis. Tag holds the task id so a row can be
    /// found again after RefreshRows recreates it.
    /// </summary>
    Grid MakeRow(PetTask task, bool last) {
        bool nextStep = task.Title.StartsWith("下一步｜", StringComparison.Ordinal);
        Grid row = new Grid { MinHeight = RowHeight, Tag = task.Id, Background = Brushes.Transparent, ToolTip = task.Title };
        if (!nextStep) row.Height = RowHeight;
        Identify(row, "TaskRow_" + task.Id.ToString("N"), task.Title);
        AutomationProperties.SetHelpText(row, "右键编辑 Task 和 DDL");
        MouseButtonEventHandler contextEdit = delegate(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton != MouseButton.Right) return;
            e.Handled = true; EditRow(task);
        };
        // Registered with handledEventsToo so a right-click still opens the editor when a child
        // such as the checkbox or grip has handled the mouse-up. If both handlers fire, the second
        // call for the same task only reopens the editor.
        row.AddHandler(Mouse.MouseUpEvent, contextEdit, true);
        row.MouseRightButtonUp += contextEdit;
        // Columns, left to right: grip, checkbox, title that takes the remaining width, due badge
        // sized to content, and room for the add button.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(17) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });

        Thumb grip = new Thumb {
            Template = (ControlTemplate)Shapes["Grip"], Cursor = Cursors.SizeNS,
            Focusable = true, ToolTip = "按住上下拖动调整顺序" };
        Identify(grip, "TaskGrip_" + task.Id.ToString("N"), "调整顺序：" + task.Title);
        grip.DragStarted += delegate { BeginDrag(grip, row); };
        grip.DragDelta += delegate {
            // Only the grip that began the current drag updates the pointer position and the drop
            // target.
            if (!ReferenceEquals(heldGrip, grip)) return;
            pointerInViewport = Mouse.GetPosition(list).Y; IndicateTarget();
        };
        grip.DragCompleted += delegate(object sender, DragCompletedEventArgs e) { EndDrag(grip, task.Id, e.Canceled); };
        // Up or Down moves the task one place from its current index; for example a row at index 2
        // with Up calls Move with 1. Out-of-range moves do nothing. RefreshRows recreates the
        // rows, so the moved row is found again by Tag and focus goes to its first child, the
        // grip.
        grip.KeyDown += delegate(object sender, KeyEventArgs e) {
            // Arrow keys are ignored while a mouse drag is held.
            if (IsReordering || (e.Key != Key.Up && e.Key != Key.Down)) return;
            int destination = rows.Children.IndexOf(row) + (e.Key == Key.Up ? -1 : 1);
            e.Handled = true;
            if (destination >= 0 && destination < rows.Children.Count &&
                Save(delegate { store.Move(task.Id, destination); })) {
                RefreshRows();
                foreach (UIElement element in rows.Children) {
                    Grid moved = element as Grid;
                    if (moved != null && task.Id.Equals(moved.Tag)) {
                        moved.Children[0].Focus(); moved.BringIntoView(); break;
                    }
                }
            }
        };
        Place(row, grip, 0, 0);

        CheckBox check = new CheckBox {
            Template = (ControlTemplate)Shapes["Complete"], Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch, ToolTip = "标记完成" };
        Identify(check, "TaskComplete_" + task.Id.ToString("N"), "完成：" + task.Title);
        // If the store refuses, the box is unchecked again; if the completed task was open in the
        // editor, the edit is closed first and the rows are rebuilt.
        check.Click += delegate {
            if (Save(delegate { store.Complete(task.Id); })) {
                if (editingTask != null && editingTask.Id == task.Id) CloseEdit();
                RefreshRows();
            } else check.IsChecked = false;
        };
        Place(row, check, 1, 0);

        TextBlock taskLabel = Label(task.Title);
        // Next-step rows get top and bottom margin so wrapped text does not touch the row edges.
        taskLabel.Margin = new Thickness(4, nextStep ? 4 : 0, 6, nextStep ? 4 : 0);
        if (nextStep) {
            taskLabel.TextWrapping = TextWrapping.Wrap;
            taskLabel.TextTrimming = TextTrimming.None;
        }
        taskLabel.ToolTip = task.Title;
        Place(row, taskLabel, 2, 0);

        TextBlock dueLabel = Label(task.Due);
        dueLabel.FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI");
        dueLabel.Foreground = DateInk;
        dueLabel.ToolTip = task.Due;
        // Collapsed when the task has no due text; MaxWidth makes a long due value trim with the
        // label's ellipsis.
        Border dueBadge = new Border {
            Child = dueLabel, MaxWidth = 122, Background = DatePaper,
            CornerRadius = new CornerRadius(5), Padding = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = string.IsNullOrEmpty(task.Due) ? Visibility.Collapsed : Visibility.Visible };
        Place(row, dueBadge, 3, 0);
        if (last) Place(row, AddButton(), 4, 0);
        return row;
    }

    /// <summary>
    /// Expects a store with exactly two items, a next-step task first and an ordinary one second.
    /// At both widths the first row must grow past RowHeight while the second stays RowHeight
    /// with trimming. Layout rounding at the system DPI moves a row by under a device pixel (26
    /// DIPs are 32.5 px at 125%, laid out as 32), so row heights are compared to within one DIP.
    /// </summary>
    internal static bool VerifyNextStepLayout(TaskStore testStore) {
        // Children[2] is the title label because the grip and checkbox are placed first in
        // MakeRow. The next-step row must be taller than 27 DIPs at both widths.
        TaskBubbleContent content = new TaskBubbleContent(testStore);
        if (content.rows.Children.Count != 2) return false;
        Grid nextStepRow = (Grid)content.rows.Children[0],
            ordinaryRow = (Grid)content.rows.Children[1];
        TextBlock taskLabel = (TextBlock)nextStepRow.Children[2],
            ordinaryLabel = (TextBlock)ordinaryRow.Children[2];
        foreach (double width in new[] { 266.0, 200.0 }) {
            content.Measure(new Size(width, double.PositiveInfinity));
            content.Arrange(new Rect(0, 0, width, content.DesiredSize.Height));
            if (taskLabel.Text != testStore.Items[0].Title ||
                taskLabel.TextWrapping != TextWrapping.Wrap ||
                taskLabel.TextTrimming != TextTrimming.None ||
                nextStepRow.ActualHeight <= RowHeight + 1 || taskLabel.ActualHeight <= RowHeight ||
                Math.Abs(ordinaryRow.ActualHeight - RowHeight) >= 1 ||
                ordinaryLabel.TextTrimming != TextTrimming.CharacterEllipsis) return false;
        }
        return true;
    }

    /// <summary>
    /// Records the dragged row as both origin and target, fades it, and starts the auto-scroll
    /// timer.
    /// </summary>
    void BeginDrag(Thumb grip, Grid row) {
        heldGrip = grip;
        fromIndex = targetIndex = rows.Children.IndexOf(row);
        pointerInViewport = Mouse.GetPosition(list).Y;
        row.Opacity = 0.6;
        dragScroll.Start();
    }

    /// <summary>
    /// The target is the first row whose bottom edge is below the pointer, or the last row if the
    /// pointer is past all of them. With 26-DIP rows and the pointer at y 40, row 0 ends at 26 and
    /// row 1 at 52, so the target is row 1. The cue sits at the top of the target row when moving
    /// up and at the bottom when moving down.
    /// </summary>
    void IndicateTarget() {
        double pointer = Mouse.GetPosition(rows).Y;
        int destination = rows.Children.Count - 1;
        for (int i = 0; i < rows.Children.Count; i++) {
            FrameworkElement item = (FrameworkElement)rows.Children[i];
            if (pointer < item.TranslatePoint(new Point(0, item.ActualHeight), rows).Y) {
                destination = i; break;
            }
        }
        // No change in target means the cue is already in the right place.
        if (targetIndex == destination) return;
        ClearCue();
        targetIndex = destination;
        // Dropping on the origin moves nothing, so no cue is shown.
        if (destination == fromIndex) return;
        reorderCue.VerticalAlignment = destination < fromIndex ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        Grid row = (Grid)rows.Children[destination];
        // The cue spans every column so it draws across the whole row.
        Grid.SetColumnSpan(reorderCue, row.ColumnDefinitions.Count);
        row.Children.Add(reorderCue);
    }

    void ClearCue() {
        Grid parent = reorderCue.Parent as Grid;
        if (parent != null) parent.Children.Remove(reorderCue);
    }

    /// <summary>
    /// Within 12 DIPs of the viewport's top or bottom edge the list scrolls by one row each tick.
    /// UpdateLayout runs before IndicateTarget so row positions reflect the new offset.
    /// </summary>
    void AutoScroll() {
        if (!IsReordering || list.ScrollableHeight <= 0) return;
        if (pointerInViewport < 12)
            list.ScrollToVerticalOffset(list.VerticalOffset - RowHeight);
        else if (pointerInViewport > list.ViewportHeight - 12)
            list.ScrollToVerticalOffset(list.VerticalOffset + RowHeight);
        else return;
        list.UpdateLayout(); IndicateTarget();
    }

    /// <summary>
    /// Events from a grip other than the held one are ignored. The faded row is restored through
    /// fromIndex before that index is reset. Drag state is cleared before Save, so a refused move
    /// still leaves no drag held. The move is applied only when the target differs from the origin
    /// and the drag was not canceled.
    /// </summary>
    void EndDrag(Thumb grip, Guid id, bool canceled) {
        if (!ReferenceEquals(grip, heldGrip)) return;
        dragScroll.Stop(); ClearCue();
        ((Grid)rows.Children[fromIndex]).Opacity = 1;
        int destination = targetIndex;
        bool apply = destination != fromIndex && !canceled;
        heldGrip = null; fromIndex = targetIndex = -1;
        if (apply && Save(delegate { store.Move(id, destination); })) RefreshRows();
    }
}
}
