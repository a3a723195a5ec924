/*
 * Builds the app's skinned context menus from one embedded XAML resource dictionary, which is
 * parsed once and shared by every menu, row and divider. Create makes an empty ContextMenu whose
 * "Panel" template draws the card, the cover header and a scrolling item area; the header reads
 * its portrait and status through bindings on the menu's Tag. Command, Group, Toggle and Divider
 * build the entries that callers then add to that menu or nest inside a Group. Each row's template
 * draws its glyph from the row's Icon property and changes colour through triggers on its Tag, so
 * the icon key passed in also selects the seat and exit styling.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

[assembly: System.Reflection.AssemblyTitle("Tongzhuo-Competition-v3")]
[assembly: System.Reflection.AssemblyFileVersion("0.0.0.0")]
[assembly: System.Reflection.AssemblyInformationalVersion("0.0.0.0")]
[assembly: System.Reflection.AssemblyVersion("0.0.0.0")]
namespace ComicDesk
{
    /// <summary>Keeps the classic context-menu contract while using an app-owned WPF menu surface instead of a screen-edge HWND.</summary>
    internal static class MenuSkin
    {
        /// <summary>
        /// The entire shell is a real WPF ContextMenu. Windows can therefore clamp Popup, never the painted
        /// menu. A transparent margin gives the feathered lifted shadow room on every side; the cover header
        /// belongs to the same template so heading and commands never reserve separate desktop space.
        /// </summary>
        private const string Templates = @"
<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <SolidColorBrush x:Key='Paper' Color='#FFFDFA'/>
  <SolidColorBrush x:Key='Edge' Color='#D8DBDF'/>
  <SolidColorBrush x:Key='Ink' Color='#242C3F'/>
  <SolidColorBrush x:Key='Pencil' Color='#4C566A'/>
  <SolidColorBrush x:Key='Blue' Color='#284EAD'/>
  <SolidColorBrush x:Key='Wash' Color='#EAF0FD'/>
  <SolidColorBrush x:Key='Hairline' Color='#E3E4E8'/>
  <LinearGradientBrush x:Key='Cover' StartPoint='0,0' EndPoint='1,.8'>
    <GradientStop Color='#F7EFE2' Offset='0'/><GradientStop Color='#F1EEE9' Offset='.57'/>
    <GradientStop Color='#E8EFFA' Offset='1'/>
  </LinearGradientBrush>
  <DrawingBrush x:Key='CoverCloth' TileMode='Tile' Viewport='0,0,11,11' ViewportUnits='Absolute'>
    <DrawingBrush.Transform><RotateTransform Angle='-26'/></DrawingBrush.Transform>
    <DrawingBrush.Drawing><DrawingGroup>
      <GeometryDrawing Brush='#E8D4B8' Geometry='M0 0 H11 V11 H0 Z'/>
      <GeometryDrawing Brush='#B7AD9F' Geometry='M2 0 H4 V11 H2 Z M0 3 H11 V4.5 H0 Z'/>
      <GeometryDrawing Brush='#C49A8D' Geometry='M8 0 H8.9 V11 H8 Z'/>
      <GeometryDrawing Brush='#F1E3D5' Geometry='M0 9 H11 V10 H0 Z'/>
    </DrawingGroup></DrawingBrush.Drawing>
  </DrawingBrush>
  <DropShadowEffect x:Key='Lift' Color='#252B40' BlurRadius='10' ShadowDepth='2.5' Opacity='.18'/>
  <Style x:Key='Card' TargetType='Border'>
    <Setter Property='Background' Value='{StaticResource Paper}'/>
    <Setter Property='BorderBrush' Value='{StaticResource Edge}'/>
    <Setter Property='BorderThickness' Value='1'/>
    <Setter Property='CornerRadius' Value='14'/>
    <Setter Property='UseLayoutRounding' Value='True'/>
  </Style>
  <ControlTemplate x:Key='Panel' TargetType='ContextMenu'>
    <Grid Margin='6,4,6,7' SnapsToDevicePixels='True' TextOptions.TextFormattingMode='Display'>
      <Border Style='{StaticResource Card}' Effect='{StaticResource Lift}'/>
      <Border Style='{StaticResource Card}' Padding='5,5,5,6'>
        <DockPanel KeyboardNavigation.DirectionalNavigation='Cycle'>
          <Grid DockPanel.Dock='Top' Margin='0,0,0,4' Height='58'>
            <Grid.ColumnDefinitions><ColumnDefinition Width='60'/><ColumnDefinition Width='*'/><ColumnDefinition Width='36'/></Grid.ColumnDefinitions>
            <Border Grid.ColumnSpan='3' CornerRadius='10' Background='{StaticResource Cover}'/>
            <Border Width='43' Height='43' Margin='8,0,0,0' CornerRadius='12' Background='#D8E3F7'
                    HorizontalAlignment='Left' VerticalAlignment='Center'/>
            <Image Width='41' Height='41' Margin='9,0,0,0' HorizontalAlignment='Left' VerticalAlignment='Center'
                   Source='{Binding Tag.Portrait, RelativeSource={RelativeSource TemplatedParent}}'
                   Stretch='UniformToFill' RenderOptions.BitmapScalingMode='HighQuality'>
              <Image.Clip><RectangleGeometry Rect='0,0,41,41' RadiusX='11' RadiusY='11'/></Image.Clip>
            </Image>
            <StackPanel Grid.Column='1' Orientation='Vertical' VerticalAlignment='Center'>
              <TextBlock Text='桌边来客' FontSize='17' FontWeight='SemiBold' Foreground='{StaticResource Ink}'/>
              <TextBlock Text='{Binding Tag.Status, RelativeSource={RelativeSource TemplatedParent}}'
                         FontSize='11.5' Foreground='#596276' Margin='0,1,0,0' TextTrimming='CharacterEllipsis'/>
            </StackPanel>
            <Canvas Grid.Column='2' Width='36' Height='58' Opacity='.8' IsHitTestVisible='False'>
              <Canvas.Clip><PathGeometry Figures='M0,0 H26 Q36,0 36,10 V48 Q36,58 26,58 H0 Z'/></Canvas.Clip>
              <Path Fill='{StaticResource CoverCloth}' Data='M0,-3 L18,-3 47,48 47,68 35,68 Z'/>
            </Canvas>
          </Grid>
          <ScrollViewer VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'
                        CanContentScroll='False' Focusable='False'>
            <ItemsPresenter KeyboardNavigation.DirectionalNavigation='Cycle'/>
          </ScrollViewer>
        </DockPanel>
      </Border>
    </Grid>
  </ControlTemplate>
  <ControlTemplate x:Key='Row' TargetType='MenuItem'>
    <Grid SnapsToDevicePixels='True' TextOptions.TextFormattingMode='Display'>
      <Border x:Name='Hit' CornerRadius='8' MinHeight='34' Background='Transparent' Padding='9,3,10,3'>
        <Grid>
          <Grid.ColumnDefinitions><ColumnDefinition Width='26'/><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>
          <Viewbox x:Name='GlyphBox' Width='18' Height='18' HorizontalAlignment='Left' VerticalAlignment='Center'>
            <Canvas Width='24' Height='24'>
              <Path x:Name='Glyph' Data='{Binding Icon, RelativeSource={RelativeSource TemplatedParent}}'
                    Stroke='{StaticResource Pencil}' StrokeThickness='1.8' StrokeLineJoin='Round'
                    StrokeStartLineCap='Round' StrokeEndLineCap='Round'/>
            </Canvas>
          </Viewbox>
          <ContentPresenter x:Name='Title' Grid.Column='1' ContentSource='Header' RecognizesAccessKey='True'
                    HorizontalAlignment='Left' VerticalAlignment='Center' Margin='2,0,2,0'
                    TextElement.Foreground='{StaticResource Ink}'/>
          <Path x:Name='Chevron' Grid.Column='2' Stroke='#858DA0' StrokeThickness='1.5' StrokeStartLineCap='Round'
                StrokeEndLineCap='Round' StrokeLineJoin='Round' Data='M 1,1 L 5,5 1,9' Width='7' Height='11'
                Margin='12,1,0,0' VerticalAlignment='Center' Visibility='Collapsed'/>
          <Border x:Name='Track' Grid.Column='2' Width='26' Height='15' CornerRadius='8' Margin='13,0,0,0'
                  Background='#B8BECA' VerticalAlignment='Center' Visibility='Collapsed'>
            <Ellipse x:Name='Thumb' Width='11' Height='11' Margin='2,0' Fill='White' HorizontalAlignment='Left'/>
          </Border>
        </Grid>
      </Border>
      <Popup x:Name='PART_Popup' IsOpen='{Binding IsSubmenuOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}'
             AllowsTransparency='True' Focusable='False' Placement='Right' HorizontalOffset='-2' VerticalOffset='-10'
             PlacementTarget='{Binding RelativeSource={RelativeSource TemplatedParent}}'
             PopupAnimation='{DynamicResource {x:Static SystemParameters.MenuPopupAnimationKey}}'>
        <Grid Margin='5,4,5,7' MinWidth='196' SnapsToDevicePixels='True'>
          <Border Style='{StaticResource Card}' Effect='{StaticResource Lift}'/>
          <Border Style='{StaticResource Card}' Padding='5'>
            <ScrollViewer VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'
                          CanContentScroll='False' Focusable='False'>
              <ItemsPresenter x:Name='ItemsPresenter' KeyboardNavigation.DirectionalNavigation='Cycle'/>
            </ScrollViewer>
          </Border>
        </Grid>
      </Popup>
    </Grid>
    <ControlTemplate.Triggers>
      <Trigger Property='HasItems' Value='True'><Setter TargetName='Chevron' Property='Visibility' Value='Visible'/></Trigger>
      <Trigger Property='IsCheckable' Value='True'><Setter TargetName='Track' Property='Visibility' Value='Visible'/></Trigger>
      <Trigger Property='IsChecked' Value='True'>
        <Setter TargetName='Track' Property='Background' Value='{StaticResource Blue}'/>
        <Setter TargetName='Thumb' Property='HorizontalAlignment' Value='Right'/>
      </Trigger>
      <Trigger Property='Tag' Value='seat'><Setter TargetName='Glyph' Property='Stroke' Value='{StaticResource Blue}'/></Trigger>
      <Trigger Property='IsHighlighted' Value='True'>
        <Setter TargetName='Hit' Property='Background' Value='{StaticResource Wash}'/>
        <Setter TargetName='Title' Property='TextElement.Foreground' Value='{StaticResource Blue}'/>
        <Setter TargetName='Glyph' Property='Stroke' Value='{StaticResource Blue}'/>
      </Trigger>
      <Trigger Property='IsSubmenuOpen' Value='True'>
        <Setter TargetName='Hit' Property='Background' Value='{StaticResource Wash}'/>
        <Setter TargetName='Chevron' Property='Stroke' Value='{StaticResource Blue}'/>
      </Trigger>
      <MultiTrigger><MultiTrigger.Conditions>
        <Condition Property='Tag' Value='exit'/><Condition Property='IsHighlighted' Value='True'/>
      </MultiTrigger.Conditions>
        <Setter TargetName='Hit' Property='Background' Value='#FCF0ED'/>
        <Setter TargetName='Title' Property='TextElement.Foreground' Value='#9F3C3D'/>
        <Setter TargetName='Glyph' Property='Stroke' Value='#9F3C3D'/>
      </MultiTrigger>
      <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Hit' Property='Opacity' Value='.57'/></Trigger>
    </ControlTemplate.Triggers>
  </ControlTemplate>
  <ControlTemplate x:Key='Rule' TargetType='Separator'>
    <Border Height='1' Margin='8,4,8,4' Background='{StaticResource Hairline}'/>
  </ControlTemplate>
</ResourceDictionary>";

        /// <summary>
        /// Parsed once, when the type is first used; a XAML error here would surface as a
        /// TypeInitializationException on that first use. Every StaticResource in the markup refers
        /// to a key declared earlier in the same dictionary, so new resources must be placed above
        /// the styles or templates that use them.
        /// </summary>
        private static readonly ResourceDictionary Styles =
            (ResourceDictionary)System.Windows.Markup.XamlReader.Parse(Templates);
        /// <summary>
        /// Runs after Styles in declaration order; neither initializer depends on the other.
        /// </summary>
        private static readonly Dictionary<string, Geometry> Icons = MakeIcons();
        /// <summary>
        /// The comma-separated list is a fallback chain: WPF uses the first family installed, so
        /// CJK text renders in YaHei and other text can fall back to Segoe UI.
        /// </summary>
        private static readonly FontFamily MenuFont = new FontFamily("Microsoft YaHei UI, Microsoft YaHei, Segoe UI");

        /// <summary>
        /// Path strings use the 24 by 24 coordinate space of the Canvas in the "Row" template,
        /// which its 18 by 18 Viewbox scales down. They are stroked, not filled, so open subpaths
        /// draw as lines.
        /// </summary>
        private static Dictionary<string, Geometry> MakeIcons()
        {
            // Keys must be distinct; the collection initializer calls Add, and a repeated key
            // would throw during type initialization.
            var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
              { "seat", "M4 10 V13 Q4 15 6 15 H18 Q20 15 20 13 V10 M6 10 V7 Q6 5 8 5 H16 Q18 5 18 7 V10 M7 12 H17 M6 15 V19 M18 15 V19" },
              { "rehearsal", "M3 5 H21 V19 H3 Z M3 9 H21 M7 5 V9 M11 5 V9 M10 12 L14 14 10 16 Z" },
              { "guest", "M8 11 A3 3 0 1 0 8 5 A3 3 0 1 0 8 11 M3 18 C3 14 5 13 8 13 C11 13 13 14 13 18 M16 10 H22 M19 7 V13" },
              { "pencil", "M4 16 L15.8 4.2 Q16.8 3.2 17.8 4.2 L19.8 6.2 Q20.8 7.2 19.8 8.2 L8 20 3 21 Z M14.5 5.5 L18.5 9.5 M4 16 L8 20" },
              { "run", "M15.8 5.6 A1.9 1.9 0 1 0 15.8 1.8 A1.9 1.9 0 1 0 15.8 5.6 M5 9.5 L9 7.5 13 8.5 16 12 20.7 12 M13 8.5 L10.5 14.2 14.2 16.4 13 21 M10.5 14.2 L7.4 17.9 3 18" },
              { "home", "M3 15 V19 H21 V15 M7 12 L12 16.3 17 12 M12 4 V16" },
              { "tray", "M3 16 L6 10 H8 M16 10 H18 L21 16 V20 H3 Z M3 16 H8 L10 18 H14 L16 16 H21 M12 3 V12 M9 9 L12 12 15 9" },
              { "book", "M3 5 Q8 3 12 6 Q16 3 21 5 V18 Q16 16 12 19 Q8 16 3 18 Z M12 6 V19" },
              { "memo", "M5 4 H19 V15 L14 20 H5 Z M14 20 V15 H19 M8 8 H16 M8 11.5 H14" },
              { "settings", "M4 7 H9 M14 7 H20 M4 17 H13 M18 17 H20 M11.5 4.5 A2.5 2.5 0 1 0 11.5 9.5 A2.5 2.5 0 1 0 11.5 4.5 M15.5 14.5 A2.5 2.5 0 1 0 15.5 19.5 A2.5 2.5 0 1 0 15.5 14.5" },
              { "exit", "M12 4 H6 Q5 4 5 5 V19 Q5 20 6 20 H12 M10 12 H21 M17 8 L21 12 17 16" },
              { "auto", "M4.5 10 A7.5 7.5 0 0 1 17.5 6 L20 8 M20 4 V8 H16 M19.5 14 A7.5 7.5 0 0 1 6.5 18 L4 16 M4 20 V16 H8" },
              { "mute", "M4 10 H8 L13 6 V18 L8 14 H4 Z M17 9 L21 15 M21 9 L17 15" }
            };
            // Case-insensitive, so Command("Seat", ...) still finds the seat glyph. The template
            // triggers compare the row's Tag with an exact string, though, so only the lower-case
            // "seat" and "exit" keys get their trigger colours.
            var output = new Dictionary<string, Geometry>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in raw) {
                Geometry geometry = Geometry.Parse(item.Value);
                // A frozen Geometry is immutable and can be shared as the Data of every row's Path
                // without each row needing its own copy.
                geometry.Freeze();
                output.Add(item.Key, geometry);
            }
            return output;
        }

        /// <summary>
        /// Returns an empty menu; callers fill Items with the rows made below. The template reads
        /// the header's portrait and status from Tag, which is why a MenuHeader is stored there
        /// instead of a Header or other content.
        /// </summary>
        internal static ContextMenu Create(ImageSource portrait, string status = "桌面待命")
        {
            var menu = new ContextMenu();
            // Styles["Panel"] returns the one shared template instance from the dictionary; every
            // menu uses it, so it must not be changed per menu.
            menu.Template = (ControlTemplate)Styles["Panel"];
            menu.Tag = new MenuHeader { Portrait = Face(portrait), Status = status };
            // Capping the height at the work area lets the template's ScrollViewer scroll long
            // menus instead of letting them run past the screen.
            menu.MinWidth = 242; menu.MaxHeight = SystemParameters.WorkArea.Height;
            menu.FontSize = 13; menu.FontFamily = MenuFont; menu.BorderThickness = new Thickness(0);
            // The template draws its own "Lift" shadow and card border inside a transparent
            // margin, so the system drop shadow, border and padding are turned off to avoid a
            // second frame.
            menu.Padding = new Thickness(0); menu.HasDropShadow = false; menu.FocusVisualStyle = null;
            // The "桌边来客" title is drawn in the template, not set as content, so screen readers get
            // it only through this automation name.
            AutomationProperties.SetName(menu, "桌边来客");
            return menu;
        }

        /// <summary>
        /// Returns a square crop of a BitmapSource; any other ImageSource, or null, is returned
        /// unchanged. Example: a 200 by 300 bitmap gives side 118, x 41 and y min(182, 4) = 4, so
        /// the 118 by 118 square starts near the top centre.
        /// </summary>
        private static ImageSource Face(ImageSource source)
        {
            var bitmap = source as BitmapSource;
            if (bitmap == null) return source;
            // The square is 59 percent of the shorter edge. Multiplying before dividing keeps
            // integer precision, and Math.Max(1, ...) stops a 1-pixel image from giving a
            // zero-sized rectangle (1 * 59 / 100 = 0).
            int side = Math.Max(1, Math.Min(bitmap.PixelWidth, bitmap.PixelHeight) * 59 / 100);
            int x = Math.Max(0, (bitmap.PixelWidth - side) / 2);
            // The offset is about 1/65 of the height, capped so that y + side never passes the
            // bottom edge.
            int y = Math.Max(0, Math.Min(bitmap.PixelHeight - side, bitmap.PixelHeight / 65));
            var cropped = new CroppedBitmap(bitmap, new Int32Rect(x, y, side, side));
            // Frozen so the crop can be shared by the Image binding without further changes.
            cropped.Freeze();
            return cropped;
        }

        /// <summary>
        /// A null or unknown icon key draws the "book" glyph. Tag keeps the caller's raw key, which
        /// may be null, because the template's Tag triggers style rows by that key and not by the
        /// glyph.
        /// </summary>
        internal static MenuItem Command(string text, string icon, Action click)
        {
            Geometry data;
            // TryGetValue throws on a null key, so null is mapped to the empty string, which is
            // never a key and so falls back to "book".
            if (!Icons.TryGetValue(icon ?? "", out data)) data = Icons["book"];
            var row = new MenuItem {
                Header = text,
                Icon = data,
                Tag = icon,
                FontFamily = MenuFont,
                FontSize = 13,
                Template = (ControlTemplate)Styles["Row"],
                FocusVisualStyle = null
            };
            // Click is a bubbling routed event, so a nested item's click also reaches its parent
            // MenuItem. Checking OriginalSource stops a parent's action from running for its
            // children's clicks.
            if (click != null) row.Click += delegate(object sender, RoutedEventArgs args) {
                /* Presentation children (glyph, title, chevron) would otherwise bubble
                 * their logical click into WPF's duplicate menu semantics. */
                if (args.OriginalSource == row) click();
            };
            return row;
        }

        /// <summary>
        /// Has no action of its own. Adding child items sets HasItems, which shows the chevron, and
        /// the template's PART_Popup opens the submenu beside the row.
        /// </summary>
        internal static MenuItem Group(string text, string icon)
        {
            return Command(text, icon, null);
        }

        /// <summary>
        /// IsCheckable lets WPF flip IsChecked when the row is clicked. The template draws
        /// IsChecked as the blue track with the thumb on the right, and enabled sets only the
        /// starting state.
        /// </summary>
        internal static MenuItem Toggle(string text, string icon, bool enabled, Action click)
        {
            MenuItem item = Command(text, icon, click);
            item.IsCheckable = true; item.IsChecked = enabled;
            return item;
        }

        /// <summary>
        /// Not focusable and not hit-testable, so the Cycle keyboard navigation in the item
        /// presenter skips it and pointer clicks on the hairline do nothing.
        /// </summary>
        internal static Separator Divider()
        {
            return new Separator {
                Template = (ControlTemplate)Styles["Rule"],
                Focusable = false, IsHitTestVisible = false
            };
        }

        /// <summary>
        /// Plain data read by the Panel template's bindings. It raises no change notifications, so
        /// setting Status or Portrait after Create does not refresh the header.
        /// </summary>
        private sealed class MenuHeader
        {
            public ImageSource Portrait { get; set; }
            public string Status { get; set; }
        }
    }
}
