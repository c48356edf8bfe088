/*
 * Builds the whole main window in code. InitializeComponent creates the menus, toolbar, dropdown
 * popups, side panels, properties area, status bar and viewport host, attaches handlers to most of
 * these controls, and stores the controls other code needs in the internal fields. Small factory
 * helpers create a control and attach its handler in one step. The fields stay null until
 * InitializeComponent has run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace lorveTra
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These menu items get only a header here, with no handler attached, so these fields are
        /// the only way to reach them after construction.
        /// </summary>
        internal MenuItem SelectMenuItem;
        internal MenuItem MoveMenuItem;
        internal MenuItem RotateMenuItem;
        internal MenuItem ScaleMenuItem;
        internal MenuItem SculptModeMenuItem;
        internal MenuItem TextureMenuItem;
        internal MenuItem DrawShapeMenuItem;
        internal MenuItem RevolveMenuItem;
        internal MenuItem ChamferMenuItem;
        internal MenuItem FilletMenuItem;
        internal MenuItem FacetMenuItem;
        internal MenuItem MagnetMenuItem;
        internal MenuItem AlignAxisMenu;
        internal MenuItem SculptMenu;
        internal MenuItem SculptToolMenu;
        internal MenuItem BrushShapeMenu;
        internal MenuItem WorkplaneMenuItem;
        internal MenuItem RulerMenuItem;

        /// <summary>
        /// Radio buttons without a GroupName are grouped by their parent panel. The seven mode
        /// buttons share one WrapPanel, so checking one clears the others.
        /// </summary>
        internal RadioButton SelectBtn;
        internal RadioButton MoveBtn;
        internal RadioButton RotateBtn;
        internal RadioButton ScaleBtn;
        internal RadioButton SculptBtn;
        internal RadioButton PaintBtn;
        internal RadioButton TextureBtn;
        internal TextBox DupGapBox;
        internal ToggleButton DrawBtn;
        internal ToggleButton RevolveBtn;
        internal ToggleButton ChamferBtn;
        internal ToggleButton FilletBtn;
        internal ToggleButton FacetBtn;
        internal ComboBox SnapBox;
        internal ToggleButton WorkplaneBtn;
        internal ToggleButton RulerBtn;
        internal ComboBox AlignAxis;
        internal ToggleButton MagnetBtn;
        internal ToggleButton HistoryBtn;
        internal ToggleButton GridObjectsBtn;

        internal Popup HistoryPopup;
        internal Button EmptyGridBtn;
        internal ScrollViewer HistoryBody;
        internal StackPanel HistoryList;
        internal Popup GridObjectsPopup;
        internal DockPanel HiddenSection;
        internal TextBlock HiddenLabel;
        internal StackPanel HiddenList;
        internal ScrollViewer TreeBody;
        internal TreeView Tree;

        /// <summary>
        /// The paint size slider runs from 0.1 to 50 and starts at 4. Strength runs from 0 to 1 and
        /// starts at full.
        /// </summary>
        internal StackPanel PaintPanel;
        internal Border PaintColorChip;
        internal Slider PaintSizeSlider;
        internal Slider PaintStrengthSlider;
        internal CheckBox PaintFeatherBox;
        internal ToggleButton PaintFillBtn;
        internal ToggleButton PaintBoxBtn;
        /// <summary>
        /// Starts collapsed. Its tolerance slider runs from 0.5 to 85 and starts at 5.
        /// </summary>
        internal StackPanel PaintTolPanel;
        internal Slider PaintTolSlider;

        internal StackPanel SculptPanel;
        internal ComboBox ToolBox;
        internal ComboBox BrushShapeBox;
        internal StackPanel SizePanel;
        internal Slider SizeSlider;
        internal StackPanel DepthPanel;
        internal TextBlock DepthLabel;
        internal Slider DepthSlider;
        internal StackPanel StrengthPanel;
        internal Slider StrengthSlider;
        internal CheckBox SmoothStrokeBox;
        internal WrapPanel FixPanel;
        /// <summary>
        /// Runs from 0.1 to 20 and starts at 2.
        /// </summary>
        internal Slider DotSlider;
        internal TextBox FixCustomBox;

        internal TextBlock MemoryText;
        internal TextBlock MemoryUseText;
        internal TextBlock StatusText;

        internal WrapPanel Palette;
        internal TextBlock SelName;
        internal TextBox PosX;
        internal TextBox PosY;
        internal TextBox PosZ;
        internal TextBox RotX;
        internal TextBox RotY;
        internal TextBox RotZ;
        internal TextBox DimX;
        internal TextBox DimY;
        internal TextBox DimZ;
        internal RadioButton SolidBtn;
        internal RadioButton HoleBtn;
        internal WrapPanel Swatches;
        internal ToggleButton MulticolorBtn;
        internal TextBox TransparencyBox;

        /// <summary>
        /// TexturePanel and GenPanel start collapsed inside the right-hand stack, after the
        /// properties.
        /// </summary>
        internal StackPanel TexturePanel;
        internal RadioButton TexFacesBtn;
        internal RadioButton TexBodyBtn;
        internal ToggleButton TexPickBtn;
        internal TextBlock TexHint;
        internal WrapPanel TexGrid;
        internal Slider TexSizeSlider;
        internal Slider TexDepthSlider;
        internal Slider TexAngleSlider;
        internal RadioButton TexRaisedBtn;
        internal RadioButton TexEngravedBtn;

        internal StackPanel GenPanel;
        internal TextBlock GenTitle;
        internal TextBlock GenTarget;
        internal ContentControl GenInputHost;
        internal TextBlock GenError;

        internal Border ParamTitleBar;
        internal StackPanel ParamPanel;
        internal Border ViewportHost;
        internal Border ViewStrip;

        /// <summary>
        /// Each converter box is 60 wide and handles both TextChanged and KeyDown.
        /// </summary>
        internal TextBox CalcMmBox;
        internal TextBox CalcInBox;
        internal TextBox CalcFtInBox;

        /// <summary>
        /// Many commands appear in both the menu and the toolbar with the same handler. Generator
        /// entries carry def.Id in Tag, and fix entries carry the strings "1", "0.5", "0.25" or
        /// "custom" in Tag, so one handler serves each family. The root DockPanel gets the view as
        /// its last child, so the view fills whatever space the docked menu, toolbar, status bar,
        /// panels and palette leave.
        /// </summary>
        void InitializeComponent()
        {
            PreviewKeyDown += Window_PreviewKeyDown;
            PreviewKeyUp += Window_PreviewKeyUp;
            PreviewMouseDown += Window_PreviewMouseDown;
            Resources["AccentBrush"] = new SolidColorBrush(Color.FromRgb(37, 99, 235));
            Resources["OnAccentBrush"] = Brushes.White;

            // Menu bar
            var export = Submenu("_Export",
                Item("STL", ExportStl_Click),
                Item("OBJ", ExportObj_Click),
                Item("OBJ + MTL", ExportObjMtl_Click),
                Item("PLY", ExportPly_Click),
                Item("3MF", Export3mf_Click),
                Item("GLB", ExportGlb_Click));
            var file = Submenu("_File",
                Item("_New", New_Click),
                Item("_Open", Open_Click),
                Item("_Save", Save_Click),
                Item("Save _as", SaveAs_Click),
                Item("_Close", Close_Click),
                Item("_Import", Import_Click),
                export,
                Item("Settings", Settings_Click),
                Item("License", License_Click),
                Item("_Quit", Quit_Click));
            var edit = Submenu("_Edit",
                Item("_Undo", Undo_Click),
                Item("_Redo", Redo_Click),
                Item("Flatten history", FlattenHistory_Click),
                Item("_Copy", Copy_Click),
                Item("_Paste", Paste_Click),
                Item("_Duplicate", Duplicate_Click),
                Item("De_lete", Delete_Click));
            var tools = Submenu("_Tools",
                SelectMenuItem = new MenuItem { Header = "Select" },
                MoveMenuItem = new MenuItem { Header = "Move" },
                RotateMenuItem = new MenuItem { Header = "Rotate" },
                ScaleMenuItem = new MenuItem { Header = "Scale" },
                SculptModeMenuItem = new MenuItem { Header = "Sculpt" },
                TextureMenuItem = new MenuItem { Header = "Texture" },
                DrawShapeMenuItem = new MenuItem { Header = "Draw shape" },
                RevolveMenuItem = new MenuItem { Header = "Revolve" },
                Item("Text...", Text_Click),
                Item("Edit text...", EditText_Click));
            var generate = new MenuItem { Header = "_Generate" };
            foreach (var def in Generators.All)
            {
                var item = Item(def.Title, Generator_Click);
                item.Tag = def.Id;
                generate.Items.Add(item);
            }
            generate.Items.Add(Item("Model re-scaler", ModelReScaler_Click));
            AlignAxisMenu = Submenu("Align axis",
                new MenuItem { Header = "X" },
                new MenuItem { Header = "Y" },
                new MenuItem { Header = "Z" });
            var modify = Submenu("_Modify",
                ChamferMenuItem = new MenuItem { Header = "Chamfer" },
                FilletMenuItem = new MenuItem { Header = "Fillet" },
                FacetMenuItem = new MenuItem { Header = "Facet" },
                Item("Union", Union_Click),
                Item("Subtract", Subtract_Click),
                Item("Intersect", Intersect_Click),
                MagnetMenuItem = new MenuItem { Header = "Magnet" },
                Item("Magnet pull", MagnetPull_Click),
                AlignAxisMenu,
                Item("Align min", AlignMin_Click),
                Item("Align centre", AlignCentre_Click),
                Item("Align max", AlignMax_Click),
                Item("Mirror X", MirrorX_Click),
                Item("Mirror Y", MirrorY_Click),
                Item("Mirror Z", MirrorZ_Click));
            SculptToolMenu = Submenu("Tool");
            foreach (var tool in Enum.GetValues<SculptTool>())
                SculptToolMenu.Items.Add(new MenuItem { Header = SculptEngine.Label(tool) });
            BrushShapeMenu = Submenu("Brush shape");
            foreach (var shape in Enum.GetValues<BrushShape>())
                BrushShapeMenu.Items.Add(new MenuItem { Header = shape.ToString() });
            SculptMenu = Submenu("_Sculpt",
                SculptToolMenu,
                BrushShapeMenu,
                Item("Restore", SculptRestore_Click),
                Item("Help", SculptHelp_Click));
            foreach (var (header, tag) in new[] { ("Fix: strong", "1"), ("Fix: medium", "0.5"), ("Fix: small", "0.25"), ("Fix: custom", "custom") })
            {
                var item = Item(header, SculptFix_Click);
                item.Tag = tag;
                SculptMenu.Items.Add(item);
            }
            SculptMenu.Items.Add(Item("Last dot", LastDot_Click));
            SculptMenu.Items.Add(Item("Clear dots", ClearDots_Click));
            var arrange = Submenu("_Arrange",
                Item("Group", Group_Click),
                Item("Ungroup", Ungroup_Click),
                Item("Join", Join_Click),
                Item("Separate", Separate_Click),
                Item("Hide", Hide_Click),
                Item("Show all", ShowAll_Click),
                WorkplaneMenuItem = new MenuItem { Header = "Workplane" },
                Item("Reset plane", ResetPlane_Click),
                Item("Drop to plane", PlaneDrop_Click),
                Item("Lay flat", LayFlat_Click),
                RulerMenuItem = new MenuItem { Header = "Ruler" });
            var help = Submenu("_Help",
                Item("Manual", Manual_Click),
                Item("About", About_Click));
            var menu = new Menu();
            foreach (var top in new[] { file, edit, tools, generate, modify, SculptMenu, arrange, help })
                menu.Items.Add(top);

            // Toolbar
            TextureBtn = new RadioButton { Content = "Texture" };
            TextureBtn.Checked += TextureBtn_Checked;
            TextureBtn.Unchecked += TextureBtn_Unchecked;
            SnapBox = new ComboBox();
            SnapBox.SelectionChanged += Snap_Changed;
            HistoryBtn = Toggle("History", DropdownBtn_Click);
            GridObjectsBtn = Toggle("Objects", DropdownBtn_Click);

            // History dropdown
            HistoryPopup = new Popup { PlacementTarget = HistoryBtn };
            HistoryPopup.Closed += DropdownPopup_Closed;
            HistoryPopup.Opened += DropdownPopup_Opened;
            EmptyGridBtn = Btn("Empty grid", EmptyGrid_Click);
            HistoryList = new StackPanel();
            HistoryBody = new ScrollViewer { Content = HistoryList };
            var historyContent = new StackPanel();
            Add(historyContent, EmptyGridBtn, HistoryBody);
            HistoryPopup.Child = historyContent;

            // Grid objects dropdown
            GridObjectsPopup = new Popup { PlacementTarget = GridObjectsBtn };
            GridObjectsPopup.Closed += DropdownPopup_Closed;
            GridObjectsPopup.Opened += DropdownPopup_Opened;
            HiddenSection = new DockPanel();
            HiddenLabel = new TextBlock();
            Add(HiddenSection, Btn("Show all", ShowAll_Click), HiddenLabel);
            HiddenList = new StackPanel();
            Tree = new TreeView();
            Tree.SelectedItemChanged += Tree_SelectedItemChanged;
            TreeBody = new ScrollViewer { Content = Tree };
            var gridObjectsContent = new StackPanel();
            Add(gridObjectsContent, HiddenSection, HiddenList, TreeBody);
            GridObjectsPopup.Child = gridObjectsContent;

            var toolbar = new WrapPanel();
            Add(toolbar,
                Btn("New", New_Click),
                Btn("Open", Open_Click),
                Btn("Save", Save_Click),
                Btn("Save as", SaveAs_Click),
                Btn("Import", Import_Click),
                Btn("STL", ExportStl_Click),
                Btn("3MF", Export3mf_Click),
                Btn("Undo", Undo_Click),
                Btn("Redo", Redo_Click),
                Btn("Flatten", FlattenHistory_Click));
            var modes = new WrapPanel();
            SelectBtn = Mode("Select");
            SelectBtn.IsChecked = true;
            Add(modes,
                SelectBtn,
                MoveBtn = Mode("Move"),
                RotateBtn = Mode("Rotate"),
                ScaleBtn = Mode("Scale"),
                SculptBtn = Mode("Sculpt"),
                PaintBtn = Mode("Paint"),
                TextureBtn);
            Add(toolbar,
                modes,
                Btn("Duplicate", Duplicate_Click),
                DupGapBox = new TextBox { Text = "0" },
                Btn("Copy", Copy_Click),
                Btn("Paste", Paste_Click),
                Btn("Delete", Delete_Click),
                DrawBtn = Toggle("Draw", Draw_Click),
                RevolveBtn = Toggle("Revolve", Revolve_Click),
                ChamferBtn = Toggle("Chamfer", Chamfer_Click),
                FilletBtn = Toggle("Fillet", Fillet_Click),
                FacetBtn = Toggle("Facet", Facet_Click),
                new TextBlock { Text = "Snap" },
                new StackPanel { Children = { SnapBox } },
                Btn("Group", Group_Click),
                Btn("Ungroup", Ungroup_Click),
                Btn("Join", Join_Click),
                Btn("Separate", Separate_Click),
                Btn("Hide", Hide_Click),
                Btn("Show all", ShowAll_Click),
                Btn("Union", Union_Click),
                Btn("Subtract", Subtract_Click),
                Btn("Intersect", Intersect_Click),
                WorkplaneBtn = Toggle("Workplane", Workplane_Click),
                Btn("Reset plane", ResetPlane_Click),
                Btn("Drop", PlaneDrop_Click),
                Btn("Lay flat", LayFlat_Click),
                RulerBtn = Toggle("Ruler", Ruler_Click),
                AlignAxis = new ComboBox { Items = { "X", "Y", "Z" }, SelectedIndex = 0 },
                Btn("Min", AlignMin_Click),
                Btn("Centre", AlignCentre_Click),
                Btn("Max", AlignMax_Click),
                Btn("Mirror X", MirrorX_Click),
                Btn("Mirror Y", MirrorY_Click),
                Btn("Mirror Z", MirrorZ_Click),
                MagnetBtn = Toggle("Magnet", Magnet_Click),
                Btn("Pull", MagnetPull_Click),
                HistoryBtn,
                GridObjectsBtn,
                HistoryPopup,
                GridObjectsPopup);

            // Generators
            var generators = new StackPanel();
            foreach (var def in Generators.All)
            {
                var button = Btn(def.Title, Generator_Click);
                button.Tag = def.Id;
                generators.Children.Add(button);
            }
            generators.Children.Add(Btn("Model re-scaler", ModelReScaler_Click));

            // Paint panel
            PaintFillBtn = new ToggleButton { Content = "Fill" };
            PaintFillBtn.Checked += PaintFill_Changed;
            PaintFillBtn.Unchecked += PaintFill_Changed;
            PaintBoxBtn = new ToggleButton { Content = "Box" };
            PaintBoxBtn.Checked += PaintBox_Changed;
            PaintBoxBtn.Unchecked += PaintBox_Changed;
            PaintTolPanel = new StackPanel { Visibility = Visibility.Collapsed };
            Add(PaintTolPanel, PaintTolSlider = new Slider { Minimum = 0.5, Maximum = 85, Value = 5 });
            PaintPanel = new StackPanel();
            Add(PaintPanel,
                PaintColorChip = new Border(),
                PaintSizeSlider = new Slider { Minimum = 0.1, Maximum = 50, Value = 4 },
                PaintStrengthSlider = new Slider { Minimum = 0, Maximum = 1, Value = 1 },
                PaintFeatherBox = new CheckBox { Content = "Feather", IsChecked = true },
                Btn("Clear paint", ClearPaint_Click),
                PaintFillBtn,
                PaintBoxBtn,
                PaintTolPanel,
                Btn("Help", PaintHelp_Click));

            // Sculpt panel
            ToolBox = new ComboBox();
            ToolBox.SelectionChanged += SculptTool_Changed;
            foreach (var tool in Enum.GetValues<SculptTool>())
                ToolBox.Items.Add(SculptEngine.Label(tool));
            ToolBox.SelectedIndex = 0;
            SizePanel = new StackPanel();
            Add(SizePanel, SizeSlider = new Slider { Minimum = 0.1, Maximum = 50, Value = 4 });
            DepthPanel = new StackPanel();
            Add(DepthPanel, DepthLabel = new TextBlock(), DepthSlider = new Slider { Minimum = 0.1, Maximum = 20, Value = 1 });
            StrengthPanel = new StackPanel();
            Add(StrengthPanel, StrengthSlider = new Slider { Minimum = 0, Maximum = 1, Value = 0.5 });
            FixPanel = new WrapPanel();
            Add(FixPanel,
                DotSlider = new Slider { Minimum = 0.1, Maximum = 20, Value = 2 },
                Fix("Strong", "1"),
                Fix("Medium", "0.5"),
                Fix("Small", "0.25"),
                FixCustomBox = new TextBox(),
                Fix("Custom", "custom"),
                Btn("Last dot", LastDot_Click),
                Btn("Clear dots", ClearDots_Click));
            SculptPanel = new StackPanel();
            Add(SculptPanel,
                ToolBox,
                BrushShapeBox = new ComboBox { ItemsSource = Enum.GetValues<BrushShape>(), SelectedIndex = 0 },
                SizePanel,
                DepthPanel,
                StrengthPanel,
                SmoothStrokeBox = new CheckBox { Content = "Smooth stroke" },
                Btn("Restore", SculptRestore_Click),
                Btn("Help", SculptHelp_Click),
                FixPanel);

            // Status bar
            var status = new StackPanel { Orientation = Orientation.Horizontal };
            Add(status,
                MemoryText = new TextBlock(),
                MemoryUseText = new TextBlock(),
                StatusText = new TextBlock());

            // Properties
            SolidBtn = new RadioButton { Content = "Solid", IsChecked = true };
            SolidBtn.Click += Solid_Click;
            HoleBtn = new RadioButton { Content = "Hole" };
            HoleBtn.Click += Hole_Click;
            var holeMode = new StackPanel { Orientation = Orientation.Horizontal };
            Add(holeMode, SolidBtn, HoleBtn);
            TransparencyBox = new TextBox();
            TransparencyBox.KeyDown += Transparency_KeyDown;
            var properties = new StackPanel();
            Add(properties,
                SelName = new TextBlock(),
                PosX = Prop(), PosY = Prop(), PosZ = Prop(),
                RotX = Prop(), RotY = Prop(), RotZ = Prop(),
                DimX = Prop(), DimY = Prop(), DimZ = Prop(),
                holeMode,
                Swatches = new WrapPanel(),
                MulticolorBtn = Toggle("Multicolor", Multicolor_Click),
                TransparencyBox,
                Btn("Apply", Transparency_Click));

            // Texture panel
            TexFacesBtn = new RadioButton { Content = "Faces" };
            TexFacesBtn.Checked += TexMode_Checked;
            TexFacesBtn.IsChecked = true;
            TexBodyBtn = new RadioButton { Content = "Body" };
            TexBodyBtn.Checked += TexMode_Checked;
            var texMode = new StackPanel { Orientation = Orientation.Horizontal };
            Add(texMode, TexFacesBtn, TexBodyBtn);
            var texRelief = new StackPanel { Orientation = Orientation.Horizontal };
            Add(texRelief,
                TexRaisedBtn = new RadioButton { Content = "Raised", IsChecked = true },
                TexEngravedBtn = new RadioButton { Content = "Engraved" });
            TexturePanel = new StackPanel { Visibility = Visibility.Collapsed };
            Add(TexturePanel,
                texMode,
                TexPickBtn = Toggle("Pick", TexPick_Click),
                TexHint = new TextBlock(),
                TexGrid = new WrapPanel(),
                TexSizeSlider = new Slider { Minimum = 1, Maximum = 50, Value = 10 },
                TexDepthSlider = new Slider { Minimum = 0.1, Maximum = 5, Value = 0.5 },
                TexAngleSlider = new Slider { Minimum = 0, Maximum = 360, Value = 0 },
                texRelief,
                Btn("Apply", ApplyTexture_Click),
                Btn("Done", TexDone_Click));

            // Generator panel
            GenPanel = new StackPanel { Visibility = Visibility.Collapsed };
            Add(GenPanel,
                GenTitle = new TextBlock(),
                GenTarget = new TextBlock(),
                GenInputHost = new ContentControl(),
                GenError = new TextBlock(),
                Btn("Generate", GenGenerate_Click),
                Btn("Reset", GenReset_Click),
                Btn("Close", GenClose_Click));

            var right = new StackPanel();
            Add(right,
                properties,
                TexturePanel,
                GenPanel,
                ParamTitleBar = new Border(),
                ParamPanel = new StackPanel());

            // Length converter
            var calc = new WrapPanel();
            Add(calc,
                new TextBlock { Text = "mm" }, CalcMmBox = Calc(),
                new TextBlock { Text = "in" }, CalcInBox = Calc(),
                new TextBlock { Text = "ft-in" }, CalcFtInBox = Calc());

            var left = new StackPanel();
            Add(left, generators, calc, PaintPanel, SculptPanel);

            // Shape palette
            var saveShape = Btn("Save shape", SaveUserShape_Click);
            DockPanel.SetDock(saveShape, Dock.Top);
            var shapes = new DockPanel();
            Add(shapes, saveShape, new ScrollViewer { Content = Palette = new WrapPanel() });
            var palette = new Border { Child = shapes };

            var view = new DockPanel();
            Add(view, ViewStrip = new Border(), ViewportHost = new Border());
            DockPanel.SetDock(ViewStrip, Dock.Top);

            var root = new DockPanel();
            DockPanel.SetDock(menu, Dock.Top);
            DockPanel.SetDock(toolbar, Dock.Top);
            DockPanel.SetDock(status, Dock.Bottom);
            DockPanel.SetDock(left, Dock.Left);
            DockPanel.SetDock(palette, Dock.Left);
            var rightScroll = new ScrollViewer { Content = right };
            DockPanel.SetDock(rightScroll, Dock.Right);
            Add(root, menu, toolbar, status, left, palette, rightScroll, view);
            Content = root;
        }

        /// <summary>
        /// Creates a menu item with one Click handler. Callers that need Tag set it afterwards.
        /// </summary>
        static MenuItem Item(string header, RoutedEventHandler click)
        {
            var item = new MenuItem { Header = header };
            item.Click += click;
            return item;
        }

        /// <summary>
        /// Called with no items, it returns an empty submenu that the caller fills later, as with
        /// SculptToolMenu and BrushShapeMenu.
        /// </summary>
        static MenuItem Submenu(string header, params MenuItem[] items)
        {
            var menu = new MenuItem { Header = header };
            foreach (var item in items)
                menu.Items.Add(item);
            return menu;
        }

        static Button Btn(string content, RoutedEventHandler click)
        {
            var button = new Button { Content = content };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Uses Click rather than Checked. A ToggleButton flips IsChecked before it raises Click,
        /// so handlers read the new state, and setting IsChecked in code raises nothing here.
        /// </summary>
        static ToggleButton Toggle(string content, RoutedEventHandler click)
        {
            var toggle = new ToggleButton { Content = content };
            toggle.Click += click;
            return toggle;
        }

        /// <summary>
        /// Is an instance method because it attaches the instance handler Mode_Checked. That
        /// handler runs only when a button becomes checked, not when the previous mode is cleared.
        /// </summary>
        RadioButton Mode(string content)
        {
            var radio = new RadioButton { Content = content };
            radio.Checked += Mode_Checked;
            return radio;
        }

        /// <summary>
        /// The Tag strength string matches the one the Sculpt menu's fix entries carry, so
        /// SculptFix_Click handles both the same way.
        /// </summary>
        Button Fix(string content, string strength)
        {
            var button = Btn(content, SculptFix_Click);
            button.Tag = strength;
            return button;
        }

        TextBox Calc()
        {
            var box = new TextBox { Width = 60 };
            box.TextChanged += CalcBox_TextChanged;
            box.KeyDown += CalcBox_KeyDown;
            return box;
        }

        /// <summary>
        /// Each property box reacts both to key presses and to losing focus.
        /// </summary>
        TextBox Prop()
        {
            var box = new TextBox();
            box.KeyDown += Prop_KeyDown;
            box.LostFocus += Prop_LostFocus;
            return box;
        }

        /// <summary>
        /// Appends children in argument order. That order decides layout in stacks, and in
        /// DockPanels it decides which child fills the rest.
        /// </summary>
        static void Add(Panel panel, params UIElement[] children)
        {
            foreach (var child in children)
                panel.Children.Add(child);
        }
    }
}
