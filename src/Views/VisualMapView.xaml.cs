/*
 * Draws owner groups and their non-empty workspaces as draggable boxes on a zoomable, scrollable
 * canvas, joins each workspace to its owner with a curve, and turns pointer gestures into
 * selection, activation, sharing and move requests raised as events. Any change to OwnerGroups or
 * its collection goes through QueueRebuild into Rebuild, which recreates one PlacedNode per box,
 * measures it, lays it out, fits the canvas and then either fits the content or restores the saved
 * camera. Each node keeps world coordinates, and the canvas places it at world position plus
 * _worldPadX/_worldPadY, scaled by ZoomTransform. Node drag, pan and band selection each take
 * mouse capture on this control and are told apart by flags, and rebuilds are held back until the
 * gesture releases capture. Node positions, zoom, pad and scroll are written to
 * VisualMapLayoutStore on hide, unload, pan end, drag end and zoom, and the constructor reads them
 * back.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using SheetExplorer.Converters;
using SheetExplorer.Models;
using SheetExplorer.Services;
using SheetExplorer.ViewModels;

namespace SheetExplorer.Views;

public partial class VisualMapView : UserControl
{
    /// <summary>
    /// The collection the map draws; replacing it moves the collection-change subscription to the
    /// new value and queues a rebuild.
    /// </summary>
    public static readonly DependencyProperty OwnerGroupsProperty =
        DependencyProperty.Register(nameof(OwnerGroups), typeof(IEnumerable<VisualOwnerGroup>), typeof(VisualMapView),
            new PropertyMetadata(null, OnOwnerGroupsChanged));

    /// <summary>
    /// Changing the selected item only restyles item card borders through ApplySelectionChrome; it
    /// never rebuilds the map.
    /// </summary>
    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(nameof(SelectedItem), typeof(SheetItem), typeof(VisualMapView),
            new PropertyMetadata(null, OnSelectedItemChanged));

    /// <summary>
    /// Spacing in world units between workspace boxes in a row and between wrapped rows;
    /// FitContentInView also takes it off the viewport as a margin.
    /// </summary>
    private const double Gap = 20;
    /// <summary>
    /// Kept so the handler can be removed from the previous collection when OwnerGroups is
    /// replaced.
    /// </summary>
    private INotifyCollectionChanged? _groupsNotify;
    /// <summary>
    /// One entry per owner and per non-empty workspace, recreated on every Rebuild; workspaces find
    /// their owner through ParentKey.
    /// </summary>
    private readonly List<PlacedNode> _nodes = [];
    /// <summary>
    /// Every item card built by the last Rebuild; used for item selection chrome, band-selection
    /// hits and the zoom anchor.
    /// </summary>
    private readonly List<Border> _itemCards = [];
    /// <summary>
    /// Node (box) multi-selection, kept apart from item selection; Rebuild empties it because the
    /// PlacedNode objects are replaced.
    /// </summary>
    private readonly HashSet<PlacedNode> _selectedNodes = [];
    /// <summary>
    /// True while a rebuild callback is waiting on the dispatcher, so further requests add nothing.
    /// </summary>
    private bool _rebuildQueued;
    /// <summary>
    /// Set from a press on a node handle until EndDrag; while set, rebuilds are held back and the
    /// canvas pan handler ignores presses.
    /// </summary>
    private PlacedNode? _dragNode;
    /// <summary>
    /// Workspace node currently highlighted as the drop target; ApplyNodeSelectionChrome leaves its
    /// border alone so the highlight survives.
    /// </summary>
    private PlacedNode? _dropTarget;
    /// <summary>
    /// Pointer position relative to the pressed node's top-left in canvas coordinates, so the node
    /// does not jump to the pointer when the drag starts.
    /// </summary>
    private Point _dragOffset;
    /// <summary>
    /// World position of every selected node at press time; a drag moves each one by the primary
    /// node's delta from these values.
    /// </summary>
    private List<(PlacedNode Node, double StartX, double StartY)> _dragGroupStart = [];
    private double _dragPrimaryStartX;
    private double _dragPrimaryStartY;
    /// <summary>
    /// Set by the first drag move; EndDrag saves only when it is true, so a plain click on a node
    /// persists nothing.
    /// </summary>
    private bool _moved;
    private bool _panning;
    /// <summary>
    /// Set once a pan passes 3 pixels; a pan that never sets it is treated as a click on empty
    /// background.
    /// </summary>
    private bool _panMoved;
    private bool _rubberbanding;
    /// <summary>
    /// Band start point in MarqueeHost coordinates.
    /// </summary>
    private Point _rubberStart;
    private Point _panStart;
    /// <summary>
    /// Scroll offsets at pan start; each move sets the offsets relative to these, so rounding does
    /// not build up.
    /// </summary>
    private double _panScrollX;
    private double _panScrollY;
    /// <summary>
    /// Added to world X to give canvas Left. FitCanvas may recompute it, ResetLayout restores 420,
    /// and it is persisted with the camera.
    /// </summary>
    private double _worldPadX = 420;
    private double _worldPadY = 360;
    /// <summary>
    /// Once true, FitCanvas keeps the current pad and only grows the canvas, so boxes do not shift
    /// under the user; a stored camera sets it from the start.
    /// </summary>
    private bool _didCenterPan;
    /// <summary>
    /// Set by ResetLayout so the next Rebuild or viewport change zooms to fit instead of restoring
    /// a camera.
    /// </summary>
    private bool _forceFit;
    /// <summary>
    /// True only during FitContentInView's FitCanvas call, forcing the branch that recomputes the
    /// pad and centers the content.
    /// </summary>
    private bool _fitCanvasRecenter;
    /// <summary>
    /// Marks a rebuild that was skipped (hidden, not loaded, too small, or mid-gesture) so a later
    /// visibility, size or capture change runs it.
    /// </summary>
    private bool _needsRebuild;
    /// <summary>
    /// Last trusted scroll offsets; RememberScrollIfValid updates them and they are what
    /// RestoreOrCenterPan scrolls back to.
    /// </summary>
    private double _savedScrollX;
    private double _savedScrollY;

    /// <summary>Carried in drag data between workspace cards.</summary>
    public const string ItemMoveFormat = "SheetExplorer.VisualItemMove";

    /// <summary>
    /// Item under a card press that may become a drag once the pointer moves past 6 pixels; cleared
    /// on release, activation or drag start.
    /// </summary>
    private SheetItem? _itemDragCandidate;
    /// <summary>
    /// Workspace the pressed card belongs to, sent as the move source.
    /// </summary>
    private VisualWorkspaceGroup? _itemDragSource;
    /// <summary>
    /// Press point in this control's coordinates, used for the 6-pixel drag threshold.
    /// </summary>
    private Point _itemDragOrigin;

    /// <summary>
    /// Restores zoom, pad and scroll from the layout store before any layout runs, so the first
    /// Rebuild can put the saved camera back.
    /// </summary>
    public VisualMapView()
    {
        InitializeComponent();
        ZoomTransform.ScaleX = VisualMapLayoutStore.Zoom;
        ZoomTransform.ScaleY = VisualMapLayoutStore.Zoom;
        _worldPadX = VisualMapLayoutStore.PadX;
        _worldPadY = VisualMapLayoutStore.PadY;
        _savedScrollX = VisualMapLayoutStore.ScrollX;
        _savedScrollY = VisualMapLayoutStore.ScrollY;
        // A stored camera means the first-time origin pan must not run; RestoreOrCenterPan then
        // goes straight to the saved offsets.
        if (VisualMapLayoutStore.HasCamera)
            _didCenterPan = true;

        // Resizes refit the canvas, loading builds the map, and unloading saves the camera.
        SizeChanged += (_, _) => OnViewportChanged();
        Loaded += (_, _) => QueueRebuild();
        Unloaded += (_, _) => PersistView();
        // Hiding saves the camera; showing rebuilds when nothing is built yet or a rebuild was
        // held back, otherwise it only puts the camera back.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                if (_nodes.Count == 0 || _needsRebuild)
                    QueueRebuild();
                else
                    RestoreOrCenterPan();
            }
            else
                PersistView();
        };
        // These are attached to the control itself because every gesture captures the mouse on
        // this control, so moves and releases outside the canvas still arrive here.
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        MouseUp += OnMouseUp;
        // Ends whichever gesture is active if capture is taken away, discarding a band selection
        // but keeping a moved node drag. Each gesture clears its flags before releasing capture,
        // so a normal release lands here too and only the held-back rebuild runs.
        LostMouseCapture += (_, _) =>
        {
            if (_rubberbanding)
                EndRubberband(commit: false);
            else if (_panning)
                EndPan();
            else
                EndDrag(_moved);
            if (_needsRebuild)
                QueueRebuild();
        };
    }

    /// <summary>
    /// Dependency-property wrapper; a null value is drawn as an empty map.
    /// </summary>
    public IEnumerable<VisualOwnerGroup>? OwnerGroups
    {
        get => (IEnumerable<VisualOwnerGroup>?)GetValue(OwnerGroupsProperty);
        set => SetValue(OwnerGroupsProperty, value);
    }

    public SheetItem? SelectedItem
    {
        get => (SheetItem?)GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    /// <summary>
    /// The view only reports these; acting on them belongs to the subscriber.
    /// </summary>
    public event EventHandler<SheetItem>? ItemSelected;
    public event EventHandler? SelectionCleared;
    public event EventHandler<SheetItem>? ItemActivated;
    public event EventHandler<SheetItem>? ItemContextRequested;
    public event EventHandler<SheetItem>? ItemShareRequested;
    public event EventHandler<VisualItemMoveRequest>? ItemMoveRequested;
    public event EventHandler<VisualBandSelectEventArgs>? ItemsBandSelected;

    /// <summary>
    /// Moves the collection-change subscription from the old collection to the new one, so a
    /// replaced collection no longer triggers rebuilds.
    /// </summary>
    private static void OnOwnerGroupsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not VisualMapView view)
            return;
        if (view._groupsNotify is not null)
            view._groupsNotify.CollectionChanged -= view.Groups_OnCollectionChanged;
        // A collection without change notification leaves this null; the map then updates only
        // when the property itself is replaced.
        view._groupsNotify = e.NewValue as INotifyCollectionChanged;
        if (view._groupsNotify is not null)
            view._groupsNotify.CollectionChanged += view.Groups_OnCollectionChanged;
        view.QueueRebuild();
    }

    /// <summary>
    /// Only item card borders change; nodes and layout stay as they are.
    /// </summary>
    private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is VisualMapView view)
            view.ApplySelectionChrome();
    }

    /// <summary>
    /// Runs on every resize. It builds the map when nothing is built yet, fits the content when a
    /// reset asked for it, and otherwise only resizes the canvas and pad for the new viewport.
    /// </summary>
    private void OnViewportChanged()
    {
        if (!IsLoaded || !IsVisible || MapCanvas is null)
            return;
        // The larger of the scroller viewport and this control's own size is used, because the
        // viewport can read 0 before the scroller is measured or shrink when scroll bars appear.
        double vw = Math.Max(Scroller.ViewportWidth, ActualWidth);
        double vh = Math.Max(Scroller.ViewportHeight, ActualHeight);
        // Below 40 pixels the view is collapsed or still being measured, and fitting would give
        // extreme pads.
        if (vw < 40 || vh < 40)
            return;
        if (_nodes.Count == 0 || _needsRebuild)
        {
            QueueRebuild();
            return;
        }
        if (_forceFit)
        {
            FitContentInView();
            return;
        }
        FitCanvas(vw, vh);
    }

    /// <summary>
    /// Every add, remove, replace or reset of the group collection queues a rebuild; several
    /// changes in one batch are merged by QueueRebuild.
    /// </summary>
    private void Groups_OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => QueueRebuild();

    /// <summary>
    /// Rebuilds are coalesced into a single dispatcher callback. They are put off during a drag,
    /// pan or band selection, because Rebuild clears _nodes and the element references those
    /// gestures hold would go stale; the gesture's end (LostMouseCapture) queues them again.
    /// </summary>
    private void QueueRebuild()
    {
        // Loaded but hidden: the flag is set and IsVisibleChanged queues the rebuild when the view
        // is shown again.
        if (!IsVisible && IsLoaded)
        {
            _needsRebuild = true;
            return;
        }
        // Rebuild replaces _nodes and the elements a drag, pan or band is working with, so the
        // request waits for LostMouseCapture.
        if (_dragNode is not null || _panning || _rubberbanding)
        {
            _needsRebuild = true;
            return;
        }
        // A callback is already pending; it will see the latest groups when it runs.
        if (_rebuildQueued)
            return;
        _rebuildQueued = true;
        // The rebuild is posted to the dispatcher instead of run now, so a burst of collection
        // changes in the same turn produces one rebuild.
        Dispatcher.BeginInvoke(() =>
        {
            _rebuildQueued = false;
            Rebuild();
        });
    }

    /// <summary>
    /// Rebuilds the whole map from OwnerGroups. It creates the nodes, measures them, places them
    /// from saved positions or the row layout, spreads overlaps when no custom layout exists, sizes
    /// the canvas, draws connectors and chrome, and then fits or restores the camera.
    /// </summary>
    private void Rebuild()
    {
        // Conditions can change between queueing and running, so they are checked again; the flag
        // lets a later event try once more.
        if (!IsLoaded || MapCanvas is null || !IsVisible)
        {
            _needsRebuild = true;
            return;
        }

        double viewportW = Math.Max(Scroller.ViewportWidth, ActualWidth);
        double viewportH = Math.Max(Scroller.ViewportHeight, ActualHeight);
        if (viewportW < 40 || viewportH < 40)
        {
            _needsRebuild = true;
            return;
        }
        _needsRebuild = false;

        // Owners with only empty workspaces are dropped, so they take no room on the map and do
        // not count in the summary.
        var owners = (OwnerGroups ?? [])
            .Where(o => o.Workspaces.Any(w => w.Items.Count > 0))
            .ToList();

        UpdateMapSummary(owners);
        // Clearing the canvas also removes connectors; the PlacedNode objects are new, so the old
        // node selection cannot carry over.
        MapCanvas.Children.Clear();
        _nodes.Clear();
        _itemCards.Clear();
        _selectedNodes.Clear();

        // Each owner is placed before its non-empty workspaces, and ParentKey links each workspace
        // to its owner's LayoutKey.
        foreach (var owner in owners)
        {
            Place(BuildOwnerNode(owner), owner.LayoutKey, null, isOwner: true);
            foreach (var ws in owner.Workspaces.Where(w => w.Items.Count > 0))
                Place(BuildWorkspaceBox(ws), ws.LayoutKey, owner.LayoutKey, isOwner: false, workspace: ws);
        }

        // Each element is measured and arranged here, before the canvas's own layout pass, so its
        // DesiredSize is known for LayoutNodes in the same call. Sizes are raised to at least 160
        // by 48.
        foreach (var node in _nodes)
        {
            MapCanvas.Children.Add(node.Element);
            node.Element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            node.Element.Arrange(new Rect(node.Element.DesiredSize));
            node.Width = Math.Max(node.Element.DesiredSize.Width, 160);
            node.Height = Math.Max(node.Element.DesiredSize.Height, 48);
        }

        // Saved positions win over the computed row layout for each key found in the store.
        LayoutNodes(viewportW, viewportH);
        // A fresh layout is spread apart, clamped to at least 16 from the world origin and spread
        // again, because clamping can push boxes back into each other. A custom layout keeps its
        // saved positions exactly.
        if (!VisualMapLayoutStore.HasCustomLayout)
        {
            SeparateOverlaps();
            FitCanvas(viewportW, viewportH);
            ApplySavedAndClampedPositions();
            SeparateOverlaps();
        }
        // Sized once more after positions are final, so the canvas and connectors match where the
        // boxes ended up.
        FitCanvas(viewportW, viewportH);
        RedrawConnectors();
        ApplySelectionChrome();
        ApplyNodeSelectionChrome();
        // A fresh or reset layout is zoomed to fit; otherwise the saved camera comes back.
        if (_forceFit || !VisualMapLayoutStore.HasCustomLayout)
        {
            _forceFit = false;
            _didCenterPan = true;
            FitContentInView();
        }
        else
            RestoreOrCenterPan();
    }

    /// <summary>
    /// Scrolls back to the saved offsets, or on the very first show to the world origin. This runs
    /// at Loaded priority so the resized canvas is part of the scroller's extent before the offsets
    /// are set.
    /// </summary>
    private void RestoreOrCenterPan()
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (_didCenterPan || VisualMapLayoutStore.HasCamera)
            {
                _didCenterPan = true;
                Scroller.ScrollToHorizontalOffset(_savedScrollX);
                Scroller.ScrollToVerticalOffset(_savedScrollY);
            }
            else
            {
                // The first show puts world (0,0) at the viewport's top-left: with pad 420 and
                // zoom 0.5 the horizontal offset is 210.
                double scale = Math.Max(0.15, ZoomTransform.ScaleX);
                Scroller.ScrollToHorizontalOffset(_worldPadX * scale);
                Scroller.ScrollToVerticalOffset(_worldPadY * scale);
                _didCenterPan = true;
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Scroll and zoom so every box is visible — whole picture, no empty space.</summary>
    private void FitContentInView()
    {
        // Runs after pending layout so Scroller.ViewportWidth/Height are current. It zooms so the
        // content's bounding box fills about 92% of the viewport, recenters the canvas around it
        // and saves the camera.
        Dispatcher.InvokeAsync(() =>
        {
            if (_nodes.Count == 0)
                return;

            double minX = _nodes.Min(n => n.X);
            double minY = _nodes.Min(n => n.Y);
            // Content size is at least 80 in each direction, so one small box does not produce a
            // huge zoom.
            double contentW = Math.Max(80, _nodes.Max(n => n.X + n.Width) - minX);
            double contentH = Math.Max(80, _nodes.Max(n => n.Y + n.Height) - minY);

            const double pad = Gap;
            double viewW = Math.Max(40, Scroller.ViewportWidth - pad);
            double viewH = Math.Max(40, Scroller.ViewportHeight - pad);
            // Example: viewport 1000 by 700 less the 20 margin is 980 by 680; content 2000 by 800
            // gives min(0.49, 0.85) × 0.92 ≈ 0.451, which the clamp to 0.15–2.4 leaves unchanged.
            double fit = Math.Min(viewW / contentW, viewH / contentH) * 0.92;
            fit = Math.Clamp(fit, 0.15, 2.4);
            // The zoom is recorded in the layout store as well, because the zoom buttons and wheel
            // step from the store's value rather than from the transform.
            VisualMapLayoutStore.SetZoomInMemory(fit);
            ZoomTransform.ScaleX = fit;
            ZoomTransform.ScaleY = fit;

            // Forces FitCanvas to recompute the pad even when the camera was already centered or
            // the layout is custom; the finally block clears the flag even if FitCanvas throws.
            _fitCanvasRecenter = true;
            try
            {
                FitCanvas(Math.Max(Scroller.ViewportWidth, ActualWidth), Math.Max(Scroller.ViewportHeight, ActualHeight));
            }
            finally
            {
                _fitCanvasRecenter = false;
            }

            RedrawConnectors();
            _didCenterPan = true;
            PersistView();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Fills the two summary lines from the filtered owners. The item total counts every item,
    /// while each type is counted only by its own flag, so an item with none of the four flags
    /// appears only in the total.
    /// </summary>
    private void UpdateMapSummary(IReadOnlyList<VisualOwnerGroup> owners)
    {
        if (SummaryCounts is null)
            return;
        var workspaces = owners
            .SelectMany(o => o.Workspaces)
            .Where(w => w.Items.Count > 0)
            .ToList();
        var allItems = workspaces.SelectMany(w => w.Items).ToList();
        int sheets = allItems.Count(i => i.IsSheet);
        int reports = allItems.Count(i => i.IsReport);
        int dashboards = allItems.Count(i => i.IsDashboard);
        int forms = allItems.Count(i => i.IsForm);
        // Example: one owner, three workspaces and one item reads "1 owner · 3 workspaces · 1
        // item" with the wide separators.
        SummaryCounts.Text = $"{owners.Count} owner{(owners.Count == 1 ? "" : "s")}   ·   {workspaces.Count} workspace{(workspaces.Count == 1 ? "" : "s")}   ·   {allItems.Count} item{(allItems.Count == 1 ? "" : "s")}";
        var typeParts = new List<string>();
        if (sheets > 0) typeParts.Add($"{sheets} sheet{(sheets == 1 ? "" : "s")}");
        if (reports > 0) typeParts.Add($"{reports} report{(reports == 1 ? "" : "s")}");
        if (dashboards > 0) typeParts.Add($"{dashboards} dashboard{(dashboards == 1 ? "" : "s")}");
        if (forms > 0) typeParts.Add($"{forms} form{(forms == 1 ? "" : "s")}");
        // Type names with a zero count are left out; with all four at zero the fixed empty-view
        // text is shown.
        SummaryTypes.Text = typeParts.Count == 0 ? "No items in this view" : string.Join("   ·   ", typeParts);
    }

    /// <summary>
    /// Wraps an element in a new node and appends it to _nodes; its size is filled in after
    /// measuring and its position by LayoutNodes.
    /// </summary>
    private PlacedNode Place(FrameworkElement element, string key, string? parentKey, bool isOwner,
        VisualWorkspaceGroup? workspace = null)
    {
        var node = new PlacedNode { Key = key, ParentKey = parentKey, Element = element, IsOwner = isOwner, Workspace = workspace };
        _nodes.Add(node);
        return node;
    }

    /// <summary>
    /// Layout owner-centric: each owner sits on its own row; its workspaces flow to the right.
    /// </summary>
    private void LayoutNodes(double viewportW, double viewportH)
    {
        double contentMaxX = 48;
        double rowY = 48;

        foreach (var owner in _nodes.Where(n => n.IsOwner))
        {
            if (VisualMapLayoutStore.TryGet(owner.Key, out var ownerPos))
            {
                owner.X = ownerPos.X;
                owner.Y = ownerPos.Y;
            }
            else
            {
                owner.X = 48;
                owner.Y = rowY;
            }

            double x = owner.X + owner.Width + 72;
            double rowTop = owner.Y;
            double rowHeight = owner.Height;

            foreach (var ws in _nodes.Where(n => n.ParentKey == owner.Key))
            {
                // A workspace with a saved position keeps it and does not move the flow cursor, so
                // unsaved siblings fill in from where the flow stood.
                if (VisualMapLayoutStore.TryGet(ws.Key, out var workspacePos))
                {
                    ws.X = workspacePos.X;
                    ws.Y = workspacePos.Y;
                }
                else
                {
                    // The wrap limit is the viewport width less 24, but never below 240.
                    if (x + ws.Width > Math.Max(240, viewportW) - 24)
                    {
                        x = owner.X + owner.Width + 72;
                        rowTop += rowHeight + Gap;
                        rowHeight = 0;
                    }

                    ws.X = x;
                    ws.Y = rowTop;
                    x += ws.Width + Gap;
                    rowHeight = Math.Max(rowHeight, ws.Height);
                }
            }

            // The owner's band ends at the lowest of the owner and all its workspaces, saved ones
            // included; the next default owner row starts 56 below that, and rowY only grows.
            double rowBottom = _nodes.Where(n => n.Key == owner.Key || n.ParentKey == owner.Key)
                                     .Max(n => n.Y + n.Height);
            rowY = Math.Max(rowY, rowBottom + 56);
            contentMaxX = Math.Max(contentMaxX, owner.X + owner.Width);
        }

        ApplyCanvasPositions();
    }

    /// <summary>Clamp positions in world coordinates without re-fitting the camera.</summary>
    private void ApplySavedAndClampedPositions()
    {
        foreach (var node in _nodes)
        {
            node.X = Math.Max(16, node.X);
            node.Y = Math.Max(16, node.Y);
        }
        ApplyCanvasPositions();
    }

    /// <summary>
    /// Pushes world positions onto the canvas by adding the pad. It resets z-order so owners (20)
    /// sit above workspaces (10), which also drops the selected level of 30 until
    /// ApplyNodeSelectionChrome runs again.
    /// </summary>
    private void ApplyCanvasPositions()
    {
        foreach (var node in _nodes)
        {
            Canvas.SetLeft(node.Element, node.X + _worldPadX);
            Canvas.SetTop(node.Element, node.Y + _worldPadY);
            Panel.SetZIndex(node.Element, node.IsOwner ? 20 : 10);
        }
    }

    /// <summary>
    /// The node's rectangle in MapCanvas coordinates before zoom, the same space that
    /// GetPosition(MapCanvas) reports in.
    /// </summary>
    private Rect VisualBounds(PlacedNode node) =>
        new(node.X + _worldPadX, node.Y + _worldPadY, node.Width, node.Height);

    /// <summary>
    /// Expand the canvas to fit every node with a stable pad offset.
    /// </summary>
    private void FitCanvas(double viewportW, double viewportH)
    {
        double scale = Math.Max(0.15, ZoomTransform.ScaleX);
        double minX = _nodes.Count == 0 ? 0 : _nodes.Min(n => n.X);
        double minY = _nodes.Count == 0 ? 0 : _nodes.Min(n => n.Y);
        double maxX = _nodes.Count == 0 ? 400 : _nodes.Max(n => n.X + n.Width);
        double maxY = _nodes.Count == 0 ? 300 : _nodes.Max(n => n.Y + n.Height);
        double contentW = Math.Max(80, maxX - minX);
        double contentH = Math.Max(80, maxY - minY);
        double viewW = Math.Max(40, viewportW);
        double viewH = Math.Max(40, viewportH);
        // The viewport measured in canvas units: a 1000-pixel viewport at zoom 0.5 spans 2000.
        double worldViewW = viewW / scale;
        double worldViewH = viewH / scale;
        // Content fits when it leaves at least 56 units spare on each axis, with half a unit of
        // tolerance for rounding.
        bool contentFitsView = contentW + 56 <= worldViewW + 0.5 && contentH + 56 <= worldViewH + 0.5;

        // Once the camera has been placed, or the layout is custom, the pad stays fixed so boxes
        // do not jump. The canvas covers the content plus 80 and at least the viewport, and scroll
        // bars are disabled on any axis where it fits within 1.5 pixels.
        if ((_didCenterPan || VisualMapLayoutStore.HasCustomLayout) && !_forceFit && !_fitCanvasRecenter)
        {
            MapCanvas.Width = Math.Max(_worldPadX + maxX + 80, worldViewW);
            MapCanvas.Height = Math.Max(_worldPadY + maxY + 80, worldViewH);
            bool hFits = MapCanvas.Width * scale <= viewW + 1.5;
            bool vFits = MapCanvas.Height * scale <= viewH + 1.5;
            Scroller.HorizontalScrollBarVisibility = hFits ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            Scroller.VerticalScrollBarVisibility = vFits ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            ApplyCanvasPositions();
            RedrawConnectors();
            return;
        }

        // Content that fits is centered by choosing the pad. Example: world view 2000, content
        // 1200 wide starting at x=48 gives pad (2000−1200)/2 − 48 = 352, so the content spans
        // canvas x 400 to 1600.
        if (contentFitsView)
        {
            _worldPadX = (worldViewW - contentW) / 2 - minX;
            _worldPadY = (worldViewH - contentH) / 2 - minY;
            MapCanvas.Width = worldViewW;
            MapCanvas.Height = worldViewH;
            Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Scroller.ScrollToHorizontalOffset(0);
            Scroller.ScrollToVerticalOffset(0);
        }
        else
        {
            _worldPadX = Math.Max(160, worldViewW * 0.35);
            _worldPadY = Math.Max(140, worldViewH * 0.35);
            MapCanvas.Width = _worldPadX + maxX + _worldPadX;
            MapCanvas.Height = _worldPadY + maxY + _worldPadY;
            Scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        ApplyCanvasPositions();
        RedrawConnectors();
    }

    /// <summary>
    /// Pushes every overlapping pair of boxes apart along the axis where they overlap less, moving
    /// each by half the overlap plus 2, and repeats up to 12 passes or until a pass changes
    /// nothing. Example: inflated rectangles overlapping 10 across and 30 down are split
    /// horizontally by 7 each.
    /// </summary>
    private void SeparateOverlaps()
    {
        const int passes = 12;
        for (int pass = 0; pass < passes; pass++)
        {
            bool changed = false;
            for (int i = 0; i < _nodes.Count; i++)
            {
                for (int j = i + 1; j < _nodes.Count; j++)
                {
                    var a = _nodes[i];
                    var b = _nodes[j];
                    // The overlap test uses bounds widened with InflateClone(10), so boxes that
                    // merely come close are also pushed apart.
                    var ra = a.Bounds.InflateClone(10);
                    var rb = b.Bounds.InflateClone(10);
                    if (!ra.IntersectsWith(rb))
                        continue;

                    double overlapX = Math.Min(ra.Right, rb.Right) - Math.Max(ra.Left, rb.Left);
                    double overlapY = Math.Min(ra.Bottom, rb.Bottom) - Math.Max(ra.Top, rb.Top);
                    if (overlapX < overlapY)
                    {
                        double push = overlapX / 2 + 2;
                        // The box whose edge is further left or higher (or a, when they are equal)
                        // moves toward the origin, the other away from it.
                        if (a.Bounds.Left <= b.Bounds.Left) { a.X -= push; b.X += push; }
                        else { a.X += push; b.X -= push; }
                    }
                    else
                    {
                        double push = overlapY / 2 + 2;
                        if (a.Bounds.Top <= b.Bounds.Top) { a.Y -= push; b.Y += push; }
                        else { a.Y += push; b.Y -= push; }
                    }

                    // Clamping at 16 can undo part of a push, so a crowded corner may still
                    // overlap after the last pass.
                    a.X = Math.Max(16, a.X);
                    a.Y = Math.Max(16, a.Y);
                    b.X = Math.Max(16, b.X);
                    b.Y = Math.Max(16, b.Y);
                    changed = true;
                }
            }
            if (!changed)
                break;
        }

        ApplyCanvasPositions();
    }

    /// <summary>
    /// Rebuilds every parent–child curve from the current world positions and pad, and is called
    /// after anything that moves nodes or changes the pad.
    /// </summary>
    private void RedrawConnectors()
    {
        // Removes only connector paths; node elements are kept.
        for (int i = MapCanvas.Children.Count - 1; i >= 0; i--)
        {
            // The loop walks backwards so RemoveAt does not skip the child after each removed one;
            // only paths tagged by BuildConnector are removed.
            if (MapCanvas.Children[i] is Path p && p.Tag is string tag && tag == "connector")
                MapCanvas.Children.RemoveAt(i);
        }

        // A workspace whose owner key is not in _nodes gets no connector.
        foreach (var child in _nodes.Where(n => n.ParentKey is not null))
        {
            var parent = _nodes.FirstOrDefault(n => n.Key == child.ParentKey);
            if (parent is null)
                continue;
            // Curves run from the owner's center to the workspace's left edge, 22 units below its
            // top, which is near its header row.
            var from = new Point(parent.X + _worldPadX + parent.Width / 2, parent.Y + _worldPadY + parent.Height / 2);
            var to = new Point(child.X + _worldPadX, child.Y + _worldPadY + 22);
            // Connectors are inserted at the front of the canvas children and keep the default
            // z-index of 0, so the boxes (10 and above) draw over them.
            MapCanvas.Children.Insert(0, BuildConnector(from, to));
        }
    }

    /// <summary>
    /// Builds the owner pill: an icon and the owner label inside a rounded, shadowed border. The
    /// current user's pill gets a different background and a 1.5 border instead of 1. FindResource
    /// throws if a brush key is missing.
    /// </summary>
    private FrameworkElement BuildOwnerNode(VisualOwnerGroup owner)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new Path
        {
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
            Fill = (Brush)FindResource("BrandBrush"),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Data = Geometry.Parse("M12,4A4,4 0 0,1 16,8A4,4 0 0,1 12,12A4,4 0 0,1 8,8A4,4 0 0,1 12,4M12,14C16.42,14 20,15.79 20,18V20H4V18C4,15.79 7.58,14 12,14Z");
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock
        {
            Text = owner.OwnerLabel,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("PrimaryForegroundBrush")
        });

        var border = new Border
        {
            Background = owner.IsCurrentUser ? Brushes.White : new SolidColorBrush(Color.FromRgb(238, 242, 255)),
            BorderBrush = (Brush)FindResource("BrandBrush"),
            BorderThickness = new Thickness(owner.IsCurrentUser ? 1.5 : 1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(16, 10, 18, 10),
            Cursor = Cursors.SizeAll,
            Child = panel,
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 1, Opacity = 0.12, Color = Color.FromRgb(15, 23, 42) }
        };
        // The whole pill acts as the drag handle for the owner's node.
        EnableDrag(border, owner.LayoutKey);
        return border;
    }

    /// <summary>
    /// Builds a workspace box: a header row with icon and name above a grid of item cards. The
    /// header and the box itself are drag handles, but presses on cards are left to the card's own
    /// handlers.
    /// </summary>
    private FrameworkElement BuildWorkspaceBox(VisualWorkspaceGroup group)
    {
        var stack = new StackPanel();
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = Cursors.SizeAll,
            Background = Brushes.Transparent
        };
        header.Children.Add(new Image
        {
            Source = group.Icon,
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        header.Children.Add(new TextBlock
        {
            Text = group.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("PrimaryForegroundBrush")
        });
        stack.Children.Add(header);

        // Up to 3 columns of cards; smaller workspaces only get as many columns as items.
        int columns = group.Items.Count <= 2 ? Math.Max(1, group.Items.Count) : 3;
        const double cardW = 196;
        const double cardH = 88;
        // The WrapPanel width is fixed at columns × 196, so it wraps after that many cards.
        // Example: 5 items give 3 columns, a grid 588 wide, two rows of 88, and a box 612 wide
        // after adding 24 for the 12-unit padding on each side.
        double gridWidth = cardW * columns;

        var grid = new WrapPanel { ItemWidth = cardW, ItemHeight = cardH, Width = gridWidth };
        foreach (var item in group.Items)
            grid.Children.Add(BuildItemCard(item, group));
        stack.Children.Add(grid);

        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(238, 242, 246)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(215, 222, 229)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(12),
            Width = gridWidth + 24,
            ClipToBounds = true,
            Cursor = Cursors.Arrow,
            Child = stack
        };
        // The header handler marks the press handled, so the box's handler added below does not
        // also run for the same press.
        EnableDrag(header, group.LayoutKey);
        EnableDrag(border, group.LayoutKey, skipItemCards: true);
        // The box accepts drops; the target workspace is found later by hit-testing node bounds
        // rather than from the element that received the drop.
        border.AllowDrop = true;
        border.Tag = group;
        return border;
    }

    /// <summary>
    /// Makes an element start a node drag on left press. The handler holds only the key and looks
    /// the node up again on each press, because Rebuild replaces the node objects.
    /// </summary>
    private void EnableDrag(FrameworkElement handle, string key, bool skipItemCards = false)
    {
        handle.MouseLeftButtonDown += (_, e) =>
        {
            // With skipItemCards set, presses that begin on an item card are left to the card's
            // own press and drag handlers.
            if (skipItemCards && e.OriginalSource is DependencyObject src && IsOverItemCard(src))
                return;
            var node = _nodes.FirstOrDefault(n => n.Key == key);
            if (node is null)
                return;
            _dragNode = node;
            _moved = false;
            // Ctrl+click toggles the node in the multi-selection and starts no drag.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (!_selectedNodes.Add(node))
                    _selectedNodes.Remove(node);
                ApplyNodeSelectionChrome();
                _dragNode = null;
                e.Handled = true;
                return;
            }

            // Pressing an unselected node makes it the only selected node; pressing an already
            // selected node keeps the group, so every selected node moves together.
            if (!_selectedNodes.Contains(node))
            {
                _selectedNodes.Clear();
                _selectedNodes.Add(node);
                ApplyNodeSelectionChrome();
            }

            // Snapshot of every selected node's start position, which OnMouseMove offsets by the
            // primary node's movement.
            _dragGroupStart = _selectedNodes.Select(n => (n, n.X, n.Y)).ToList();
            _dragPrimaryStartX = node.X;
            _dragPrimaryStartY = node.Y;
            var pos = e.GetPosition(MapCanvas);
            // Pointer offset from the node's canvas top-left, so the grabbed point stays under the
            // pointer.
            _dragOffset = new Point(pos.X - (node.X + _worldPadX), pos.Y - (node.Y + _worldPadY));
            // Capture routes moves and the release to this control even when the pointer leaves
            // the node or the view.
            Mouse.Capture(this);
            e.Handled = true;
        };
    }

    /// <summary>True when the pointer is over a file/folder card (including nested icon/name).</summary>
    private bool IsOverItemCard(DependencyObject? source)
    {
        for (DependencyObject? current = source; current is not null; current = current is Visual
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current))
        {
            if (current is Border { Tag: SheetItem })
                return true;
            if (current == this)
                break;
        }
        return false;
    }

    /// <summary>
    /// Handles any button press. The middle button pans from anywhere, unless the press is on a
    /// scroll bar or a button; the left button is left to the left-button handler below.
    /// </summary>
    private void Scroller_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle || e.OriginalSource is not DependencyObject src)
            return;
        if (IsInScrollBar(src) || IsOverlayControl(src))
            return;
        StartPan(e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>
    /// Handles left presses on empty canvas only: Shift starts a band selection and a plain press
    /// starts a pan. Because this is a preview handler it runs before the boxes' own handlers, so
    /// presses on a node, scroll bar or button are passed on untouched.
    /// </summary>
    private void Scroller_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_dragNode is not null || e.OriginalSource is not DependencyObject src)
            return;
        if (IsInScrollBar(src) || IsOverlayControl(src) || IsOverPlacedNode(src))
            return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            _rubberbanding = true;
            // The band is tracked in MarqueeHost coordinates and converted to canvas coordinates
            // only when it ends.
            _rubberStart = e.GetPosition(MarqueeHost);
            ShowMarquee(new Rect(_rubberStart, _rubberStart));
            CaptureMouse();
            Cursor = Cursors.Cross;
            e.Handled = true;
            return;
        }

        // Pan the birds-eye canvas with a plain drag. Capture the mouse so panning
        // continues even when the pointer leaves the viewport.
        StartPan(e.GetPosition(this));
        e.Handled = true;
    }

    /// <summary>
    /// Records the press point in this control's coordinates and the current scroll offsets, then
    /// captures the mouse so moves keep panning outside the viewport.
    /// </summary>
    private void StartPan(Point start)
    {
        _panning = true;
        _panMoved = false;
        _panStart = start;
        _panScrollX = Scroller.HorizontalOffset;
        _panScrollY = Scroller.VerticalOffset;
        CaptureMouse();
        Cursor = Cursors.SizeAll;
    }

    /// <summary>
    /// True when the press came from inside a scroll bar or any Thumb, so wheel and press gestures
    /// leave those to the scroller.
    /// </summary>
    private static bool IsInScrollBar(DependencyObject? source)
    {
        for (DependencyObject? current = source; current is not null; current = current is Visual
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current))
        {
            if (current is System.Windows.Controls.Primitives.ScrollBar || current is System.Windows.Controls.Primitives.Thumb)
                return true;
        }
        return false;
    }

    /// <summary>
    /// True for anything inside a Button, such as the zoom buttons or a card's share button, so
    /// presses on them neither pan nor start an item drag.
    /// </summary>
    private static bool IsOverlayControl(DependencyObject? source)
    {
        for (DependencyObject? current = source; current is not null; current = current is Visual
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current))
        {
            if (current is Button)
                return true;
        }
        return false;
    }

    /// <summary>
    /// True when the press is inside any node's element; the walk stops at MapCanvas or the
    /// scroller, because nothing above them can be a node.
    /// </summary>
    private bool IsOverPlacedNode(DependencyObject? source)
    {
        for (DependencyObject? current = source; current is not null; current = current is Visual
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current))
        {
            if (_nodes.Any(n => ReferenceEquals(n.Element, current)))
                return true;
            if (current == MapCanvas || current == Scroller)
                break;
        }
        return false;
    }

    /// <summary>
    /// Only one gesture is served per move, in this order: band selection, item drag start, pan,
    /// node drag. Each branch also checks that the button it needs is still pressed.
    /// </summary>
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_rubberbanding && e.LeftButton == MouseButtonState.Pressed)
        {
            ShowMarquee(RectFromPoints(_rubberStart, e.GetPosition(MarqueeHost)));
            return;
        }

        if (_itemDragCandidate is not null && e.LeftButton == MouseButtonState.Pressed)
        {
            var p = e.GetPosition(this);
            // An item drag starts only after the pointer moves more than 6 pixels on either axis.
            // The candidate is cleared first, and the drag data carries the source workspace as
            // both source and target, because the real target is resolved on drop.
            if (Math.Abs(p.X - _itemDragOrigin.X) > 6 || Math.Abs(p.Y - _itemDragOrigin.Y) > 6)
            {
                var item = _itemDragCandidate;
                _itemDragCandidate = null;
                var data = new DataObject(ItemMoveFormat, new VisualItemMoveRequest
                {
                    Item = item,
                    Source = _itemDragSource,
                    Target = _itemDragSource
                });
                // DoDragDrop blocks until the drop completes or is cancelled, so the highlight is
                // cleared only after that.
                DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
                ClearDropHighlight();
            }
            return;
        }

        if (_panning && (e.LeftButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed))
        {
            var p = e.GetPosition(this);
            // Moving more than 3 pixels turns the press into a real pan. The offsets move opposite
            // to the pointer: dragging 50 pixels right lowers the horizontal offset by 50.
            if (Math.Abs(p.X - _panStart.X) > 3 || Math.Abs(p.Y - _panStart.Y) > 3)
                _panMoved = true;
            Scroller.ScrollToHorizontalOffset(_panScrollX - (p.X - _panStart.X));
            Scroller.ScrollToVerticalOffset(_panScrollY - (p.Y - _panStart.Y));
            return;
        }

        if (_dragNode is null || e.LeftButton != MouseButtonState.Pressed)
            return;
        var pos = e.GetPosition(MapCanvas);
        // The primary node's new world position is the pointer less the grab offset and the pad.
        // Example: a node that started at x=100 and is now at 130 gives dx=30, and every selected
        // node moves 30 from its own start.
        double primaryX = pos.X - _dragOffset.X - _worldPadX;
        double primaryY = pos.Y - _dragOffset.Y - _worldPadY;
        double dx = primaryX - _dragPrimaryStartX;
        double dy = primaryY - _dragPrimaryStartY;
        foreach (var (n, sx, sy) in _dragGroupStart)
        {
            n.X = sx + dx;
            n.Y = sy + dy;
        }
        _moved = true;
        ApplyCanvasPositions();
        ApplyNodeSelectionChrome();
        RedrawConnectors();
        // Refitting on each move grows the canvas as boxes are dragged past its right or bottom
        // edge.
        FitCanvas(Math.Max(Scroller.ViewportWidth, ActualWidth), Math.Max(Scroller.ViewportHeight, ActualHeight));
    }

    /// <summary>
    /// Any left release drops a pending item drag and ends whichever gesture is active; EndDrag
    /// does nothing when no node is being dragged.
    /// </summary>
    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _itemDragCandidate = null;
        _itemDragSource = null;
        if (_rubberbanding)
            EndRubberband(commit: true);
        else if (_panning)
            EndPan();
        else
            EndDrag(_moved);
    }

    /// <summary>
    /// Left releases come through OnMouseLeftButtonUp; this handler only ends pans started with the
    /// middle button.
    /// </summary>
    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle && _panning)
            EndPan();
    }

    /// <summary>
    /// Normalizes two corners into a rectangle whatever direction the band was dragged in.
    /// </summary>
    private static Rect RectFromPoints(Point a, Point b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    private void ShowMarquee(Rect rect)
    {
        MarqueeRect.Visibility = Visibility.Visible;
        Canvas.SetLeft(MarqueeRect, rect.X);
        Canvas.SetTop(MarqueeRect, rect.Y);
        MarqueeRect.Width = Math.Max(0, rect.Width);
        MarqueeRect.Height = Math.Max(0, rect.Height);
    }

    /// <summary>
    /// Ends a band selection at the current pointer position. A band under 4 pixels in both width
    /// and height counts as a click on empty canvas: it clears the node selection and raises
    /// SelectionCleared. Otherwise it selects the intersecting nodes and reports the intersecting
    /// item cards.
    /// </summary>
    private void EndRubberband(bool commit)
    {
        var releasePoint = Mouse.GetPosition(MarqueeHost);
        var hostRect = RectFromPoints(_rubberStart, releasePoint);
        _rubberbanding = false;
        MarqueeRect.Visibility = Visibility.Collapsed;
        Cursor = Cursors.Arrow;
        if (Mouse.Captured == this)
            ReleaseMouseCapture();

        // Losing capture ends the band without selecting anything.
        if (!commit)
            return;

        if (hostRect.Width < 4 && hostRect.Height < 4)
        {
            _selectedNodes.Clear();
            ApplyNodeSelectionChrome();
            SelectionCleared?.Invoke(this, EventArgs.Empty);
            return;
        }

        // The band's corners are translated into MapCanvas coordinates, which takes the current
        // scroll and zoom into account.
        var canvasRect = RectFromPoints(
            MarqueeHost.TranslatePoint(hostRect.TopLeft, MapCanvas),
            MarqueeHost.TranslatePoint(hostRect.BottomRight, MapCanvas));

        // Ctrl while releasing adds to the existing node selection instead of replacing it; the
        // flag is passed on with the items as well.
        bool additive = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        if (!additive)
            _selectedNodes.Clear();

        foreach (var node in _nodes.Where(n => VisualBounds(n).IntersectsWith(canvasRect)))
            _selectedNodes.Add(node);

        ApplyNodeSelectionChrome();

        // Item cards are tested by their laid-out rectangles; cards not yet laid out have zero
        // size and are skipped. The subscriber decides what to select from the list.
        var items = new List<SheetItem>();
        foreach (var card in _itemCards)
        {
            if (card.Tag is not SheetItem item || card.ActualWidth <= 0 || card.ActualHeight <= 0)
                continue;
            var pos = card.TranslatePoint(new Point(0, 0), MapCanvas);
            var r = new Rect(pos, new Size(card.ActualWidth, card.ActualHeight));
            if (r.IntersectsWith(canvasRect))
                items.Add(item);
        }

        ItemsBandSelected?.Invoke(this, new VisualBandSelectEventArgs
        {
            Items = items,
            Additive = additive
        });
    }

    /// <summary>
    /// Restyles each node border: selected ones get a 3-pixel brand border and z-index 30.
    /// Unselected owners go back to the 1.5 brand border, and unselected workspaces go back to the
    /// plain border unless they are the current drop target.
    /// </summary>
    private void ApplyNodeSelectionChrome()
    {
        var brandBrush = (Brush)FindResource("BrandBrush");
        foreach (var node in _nodes)
        {
            if (node.Element is not Border border)
                continue;
            bool selected = _selectedNodes.Contains(node);
            if (selected)
            {
                border.BorderBrush = brandBrush;
                border.BorderThickness = new Thickness(3);
                Panel.SetZIndex(border, 30);
            }
            else
            {
                Panel.SetZIndex(border, node.IsOwner ? 20 : 10);
                if (node.IsOwner)
                {
                    border.BorderBrush = brandBrush;
                    border.BorderThickness = new Thickness(1.5);
                }
                else if (!ReferenceEquals(node, _dropTarget))
                {
                    border.BorderBrush = new SolidColorBrush(Color.FromRgb(215, 222, 229));
                    border.BorderThickness = new Thickness(1);
                }
            }
        }
    }

    /// <summary>
    /// Ends a pan and saves the camera. A press that never moved past 3 pixels is treated as a
    /// click on empty background and raises SelectionCleared.
    /// </summary>
    private void EndPan()
    {
        bool clickOnly = _panning && !_panMoved;
        _panning = false;
        _panMoved = false;
        Cursor = Cursors.Arrow;
        if (Mouse.Captured == this)
            ReleaseMouseCapture();
        PersistView();
        if (clickOnly)
            SelectionCleared?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Restyles item cards; useful after item IsSelected flags change, which does not trigger any
    /// update here on its own.
    /// </summary>
    public void RefreshSelectionChrome() => ApplySelectionChrome();

    /// <summary>
    /// Ends a node drag. When the node moved, it refits the canvas, restyles and redraws, and saves
    /// positions; otherwise it only drops the start snapshot.
    /// </summary>
    private void EndDrag(bool save)
    {
        if (_dragNode is null)
            return;
        _dragNode = null;
        if (Mouse.Captured == this)
            ReleaseMouseCapture();
        if (!save)
        {
            _dragGroupStart.Clear();
            return;
        }

        FitCanvas(Math.Max(Scroller.ViewportWidth, ActualWidth), Math.Max(Scroller.ViewportHeight, ActualHeight));
        ApplyNodeSelectionChrome();
        RedrawConnectors();
        PersistView();
        _dragGroupStart.Clear();
    }

    /// <summary>
    /// Saves every node's world position, the zoom, the pad and the scroll offsets in the layout
    /// store.
    /// </summary>
    public void PersistView()
    {
        // Nothing to save before the map has been built.
        if (_nodes.Count == 0)
            return;
        // Before saving, the current scroll offsets are taken only when the viewport is larger
        // than 40 in both directions; otherwise the last trusted offsets are kept, so a hidden or
        // collapsed view does not overwrite the saved camera.
        RememberScrollIfValid();
        VisualMapLayoutStore.SaveSnapshot(
            _nodes.Select(n => (n.Key, n.X, n.Y)),
            ZoomTransform.ScaleX, _worldPadX, _worldPadY, _savedScrollX, _savedScrollY);
    }

    private void RememberScrollIfValid()
    {
        if (Scroller.ViewportWidth <= 40 || Scroller.ViewportHeight <= 40)
            return;
        _savedScrollX = Scroller.HorizontalOffset;
        _savedScrollY = Scroller.VerticalOffset;
    }

    /// <summary>
    /// Builds one item card: icon, name, share button, access badge and indicator row. Single click
    /// selects, double click or an icon click activates, right click asks for a context menu, and a
    /// press followed by a 6-pixel move starts a drag to another workspace.
    /// </summary>
    private FrameworkElement BuildItemCard(SheetItem item, VisualWorkspaceGroup group)
    {
        var icon = new Image
        {
            Source = item.ViewIcon,
            Width = 22,
            Height = 22,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand
        };
        // Clicking the icon activates the item at once and cancels any pending drag; marking it
        // handled keeps the card's release handler from also raising ItemSelected.
        icon.MouseLeftButtonUp += (_, e) =>
        {
            _itemDragCandidate = null;
            ItemActivated?.Invoke(this, item);
            e.Handled = true;
        };

        var share = new Button
        {
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Manage sharing"
        };
        var shareIcon = new Path
        {
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            Fill = (Brush)FindResource("BrandBrush"),
            Data = TryGeometry("PeopleGeometry", "M16,13C18.21,13 20,11.21 20,9C20,6.79 18.21,5 16,5C13.79,5 12,6.79 12,9C12,11.21 13.79,13 16,13M8,13C10.21,13 12,11.21 12,9C12,6.79 10.21,5 8,5C5.79,5 4,6.79 4,9C4,11.21 5.79,13 8,13M8,15C4.87,15 0,16.57 0,19.5V22H16V19.5C16,16.57 11.13,15 8,15M16,15C15.61,15 15.18,15.03 14.72,15.08C16.28,16.21 18,17.72 18,19.5V22H24V19.5C24,16.57 19.13,15 16,15Z")
        };
        share.Content = shareIcon;
        // Hide in Trash — sharing isn't available for deleted items.
        var mainViewModel = Window.GetWindow(this)?.DataContext as MainViewModel;
        // The trash check runs when the card is built; if the view is not in a window or the
        // window's DataContext is not a MainViewModel, the button stays visible.
        if (mainViewModel is { IsTrashView: true })
            share.Visibility = Visibility.Collapsed;
        // SelectedItem is set first, so the card shows as selected before the share request is
        // raised.
        share.Click += (_, e) =>
        {
            SelectedItem = item;
            ItemShareRequested?.Invoke(this, item);
            e.Handled = true;
        };
        // Marking the release handled keeps the card's release handler from raising ItemSelected
        // for a share click.
        share.MouseLeftButtonUp += (_, e) => e.Handled = true;

        var name = new TextBlock
        {
            Text = item.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("PrimaryForegroundBrush")
        };
        var access = BuildAccessBadge(item);
        var indicators = BuildIndicatorRow(item);
        // Three columns (icon, stretching name, share button) on the first row; the access badge
        // and indicators sit under the name in the middle column.
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(icon, 0); Grid.SetColumn(icon, 0);
        Grid.SetRow(name, 0); Grid.SetColumn(name, 1);
        Grid.SetRow(share, 0); Grid.SetColumn(share, 2);
        Grid.SetRow(access, 1); Grid.SetColumn(access, 1);
        Grid.SetRow(indicators, 2); Grid.SetColumn(indicators, 1);
        body.Children.Add(icon);
        body.Children.Add(name);
        body.Children.Add(share);
        body.Children.Add(access);
        body.Children.Add(indicators);

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(4),
            Cursor = Cursors.Hand,
            Tag = item,
            ToolTip = BuildItemTooltip(item),
            Child = body
        };
        // Registered so selection chrome, band selection and the zoom anchor can find the card.
        _itemCards.Add(card);
        // A preview handler, so the press is recorded before the handlers on the workspace box
        // run. Double clicks and presses on a button are not drag candidates.
        card.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount > 1 || e.OriginalSource is DependencyObject src && IsOverlayControl(src))
                return;
            _itemDragCandidate = item;
            _itemDragSource = group;
            _itemDragOrigin = e.GetPosition(this);
        };
        // Clearing the candidate here ends a would-be drag that never passed 6 pixels; a plain
        // click raises ItemSelected instead of setting SelectedItem directly.
        card.MouseLeftButtonUp += (_, e) =>
        {
            _itemDragCandidate = null;
            if (e.Handled)
                return; // double-click already activated
            ItemSelected?.Invoke(this, item);
            e.Handled = true;
        };
        // The second click of a double click activates the item and cancels any pending drag.
        card.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2)
            {
                _itemDragCandidate = null;
                ItemActivated?.Invoke(this, item);
                e.Handled = true;
            }
        };
        // The card, not the view, is passed as the sender, so the subscriber can anchor a menu to
        // it.
        card.MouseRightButtonUp += (_, e) =>
        {
            SelectedItem = item;
            ItemContextRequested?.Invoke(card, item);
            e.Handled = true;
        };
        return card;
    }

    /// <summary>
    /// A card counts as selected when its item is the same reference as SelectedItem or is flagged
    /// IsSelected, as band selection may leave it. An equal but separate item instance is not
    /// highlighted.
    /// </summary>
    private void ApplySelectionChrome()
    {
        foreach (var card in _itemCards)
        {
            if (card.Tag is not SheetItem item)
                continue;
            bool selected = ReferenceEquals(item, SelectedItem) || item.IsSelected;
            card.BorderBrush = selected
                ? (Brush)FindResource("BrandBrush")
                : new SolidColorBrush(Color.FromRgb(229, 231, 235));
            card.BorderThickness = new Thickness(selected ? 2 : 1);
        }
    }

    /// <summary>Compact icon row for item cards — only badges supported by Smartsheet data.</summary>
    private FrameworkElement BuildIndicatorRow(SheetItem item)
    {
        var mutedBrush = (Brush)FindResource("MutedForegroundBrush");
        var visibilityConverter = new BoolToVisibilityConverter();

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0)
        };
        row.Children.Add(BindIndicator(item, nameof(SheetItem.HasAttachments), "Has attachments",
            TryGeometry("PaperclipGeometry", "M16.5,6V17.5A4,4 0 0,1 12.5,21.5A4,4 0 0,1 8.5,17.5V5A2.5,2.5 0 0,1 11,2.5A2.5,2.5 0 0,1 13.5,5V15.5A1,1 0 0,1 12.5,16.5A1,1 0 0,1 11.5,15.5V6H10V15.5A2.5,2.5 0 0,0 12.5,18A2.5,2.5 0 0,0 15,15.5V5A4,4 0 0,0 11,1A4,4 0 0,0 7,5V17.5A5.5,5.5 0 0,0 12.5,23A5.5,5.5 0 0,0 18,17.5V6H16.5Z"),
            mutedBrush, visibilityConverter));
        row.Children.Add(BindIndicator(item, nameof(SheetItem.HasConversations), "Has conversations",
            TryGeometry("ConversationGeometry", "M9,22A1,1 0 0,1 8,21V18H4A2,2 0 0,1 2,16V4C2,2.89 2.9,2 4,2H20A2,2 0 0,1 22,4V16A2,2 0 0,1 20,18H13.9L10.2,21.71C10,21.9 9.75,22 9.5,22H9Z"),
            mutedBrush, visibilityConverter));
        row.Children.Add(BindIndicator(item, nameof(SheetItem.HasWorkflows), "Has automations/workflows",
            TryGeometry("WorkflowGeometry", "M7,2V13H10V22L17,10H13L17,2H7Z"),
            mutedBrush, visibilityConverter));

        return row;
    }

    /// <summary>
    /// Binds the icon's Visibility to the named property on this one item; the converter turns the
    /// value into a visibility.
    /// </summary>
    private static Path BindIndicator(SheetItem item, string property, string tip, Geometry data, Brush fill, IValueConverter converter)
    {
        var path = new Path
        {
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 5, 0),
            Fill = fill,
            Data = data,
            ToolTip = tip
        };
        BindingOperations.SetBinding(path, UIElement.VisibilityProperty, new Binding(property)
        {
            Source = item,
            Converter = converter
        });
        return path;
    }

    /// <summary>
    /// Unlike FindResource, TryFindResource returns null for a missing key, so the inline fallback
    /// path is parsed instead.
    /// </summary>
    private Geometry TryGeometry(string key, string fallback) =>
        (TryFindResource(key) as Geometry) ?? Geometry.Parse(fallback);

    /// <summary>Owner / Editor / Viewer pill shown on item cards.</summary>
    private static FrameworkElement BuildAccessBadge(SheetItem item)
    {
        Color bg, fg;
        if (item.IsOwnerAccess)
        {
            bg = Color.FromRgb(220, 252, 231);
            fg = Color.FromRgb(22, 101, 52);
        }
        else if (item.IsEditorAccess)
        {
            bg = Color.FromRgb(219, 234, 254);
            fg = Color.FromRgb(29, 78, 216);
        }
        else
        {
            bg = Color.FromRgb(243, 244, 246);
            fg = Color.FromRgb(55, 65, 81);
        }

        return new Border
        {
            Background = new SolidColorBrush(bg),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(item.AccessDisplay) ? "—" : item.AccessDisplay,
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(fg)
            }
        };
    }

    /// <summary>
    /// The tooltip shows the name, owner and creator, with a dash for blank values; the panel is
    /// capped at 280 wide so long values wrap.
    /// </summary>
    private static ToolTip BuildItemTooltip(SheetItem item)
    {
        var panel = new StackPanel { MaxWidth = 280 };
        panel.Children.Add(new TextBlock
        {
            Text = item.Name,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Owner: " + (string.IsNullOrWhiteSpace(item.Owner) ? "—" : item.Owner),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Created By: " + (string.IsNullOrWhiteSpace(item.CreatedBy) ? "—" : item.CreatedBy),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        });
        return new ToolTip
        {
            Content = panel,
            Padding = new Thickness(10, 8, 10, 8)
        };
    }

    /// <summary>
    /// A cubic Bézier whose two control points share the horizontal midpoint, so the curve leaves
    /// the owner and enters the workspace horizontally. Example: from (100,50) to (300,150) the
    /// control points are (200,50) and (200,150).
    /// </summary>
    private static Path BuildConnector(Point from, Point to)
    {
        double midX = (from.X + to.X) / 2;
        var geo = new PathGeometry();
        var fig = new PathFigure { StartPoint = from, IsFilled = false };
        fig.Segments.Add(new BezierSegment(new Point(midX, from.Y), new Point(midX, to.Y), to, true));
        geo.Figures.Add(fig);
        // Not hit-testable, so presses pass through to the canvas; the tag is how RedrawConnectors
        // finds it.
        return new Path
        {
            Data = geo,
            Stroke = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
            StrokeThickness = 1.4,
            IsHitTestVisible = false,
            Tag = "connector"
        };
    }

    /// <summary>
    /// Buttons step the stored zoom by 0.15; the wheel uses 0.12.
    /// </summary>
    private void ZoomIn_OnClick(object sender, RoutedEventArgs e) => SetZoom(VisualMapLayoutStore.Zoom + 0.15);
    private void ZoomOut_OnClick(object sender, RoutedEventArgs e) => SetZoom(VisualMapLayoutStore.Zoom - 0.15);

    /// <summary>
    /// Zooms while keeping a point in view: the centre of the selected cards when there are any,
    /// otherwise whatever sat at the viewport centre. Example for the centre case: offset 400 and
    /// viewport 800 give 800 scaled pixels; at zoom 0.5 that is canvas x 1600, and with pad 420
    /// world x 1180. After the zoom, that world point plus the possibly new pad is centred.
    /// </summary>
    private void SetZoom(double zoom)
    {
        double oldScale = Math.Max(0.15, ZoomTransform.ScaleX);
        double padX = _worldPadX;
        double padY = _worldPadY;

        Point anchorWorld;
        if (TryGetSelectionCenter(out var selectionCenter))
            anchorWorld = new Point(selectionCenter.X - padX, selectionCenter.Y - padY);
        else
        {
            double centerX = Scroller.HorizontalOffset + Scroller.ViewportWidth / 2;
            double centerY = Scroller.VerticalOffset + Scroller.ViewportHeight / 2;
            anchorWorld = new Point(centerX / oldScale - padX, centerY / oldScale - padY);
        }

        // The zoom is saved first and then read back from the store, so the transform always
        // matches the value the store kept.
        VisualMapLayoutStore.SaveZoom(zoom);
        ZoomTransform.ScaleX = VisualMapLayoutStore.Zoom;
        ZoomTransform.ScaleY = VisualMapLayoutStore.Zoom;
        FitCanvas(Math.Max(Scroller.ViewportWidth, ActualWidth), Math.Max(Scroller.ViewportHeight, ActualHeight));

        // The selection centre is measured again because FitCanvas may have moved the cards by
        // changing the pad.
        if (TryGetSelectionCenter(out var newCenter))
            CenterCanvasPointInView(newCenter);
        else
            CenterCanvasPointInView(new Point(anchorWorld.X + _worldPadX, anchorWorld.Y + _worldPadY));

        PersistView();
    }

    /// <summary>
    /// Finds the centre of the bounding box around every laid-out selected card, in canvas
    /// coordinates; it returns false when no selected card has a size yet.
    /// </summary>
    private bool TryGetSelectionCenter(out Point canvasCenter)
    {
        var selectedCards = new List<Rect>();
        foreach (var card in _itemCards)
        {
            if (card.Tag is not SheetItem si || (!si.IsSelected && !ReferenceEquals(si, SelectedItem)))
                continue;
            if (card.ActualWidth <= 0 || card.ActualHeight <= 0)
                continue;
            var pos = card.TranslatePoint(new Point(0, 0), MapCanvas);
            selectedCards.Add(new Rect(pos, new Size(card.ActualWidth, card.ActualHeight)));
        }

        if (selectedCards.Count == 0)
        {
            canvasCenter = default;
            return false;
        }

        double minX = selectedCards.Min(r => r.Left);
        double minY = selectedCards.Min(r => r.Top);
        double maxX = selectedCards.Max(r => r.Right);
        double maxY = selectedCards.Max(r => r.Bottom);
        canvasCenter = new Point((minX + maxX) / 2, (minY + maxY) / 2);
        return true;
    }

    /// <summary>
    /// Scrolls so the canvas point, multiplied by the zoom, sits at the viewport centre, with
    /// offsets never below 0.
    /// </summary>
    private void CenterCanvasPointInView(Point canvasPoint)
    {
        // No scroll bars means the whole map is already visible — nothing to center.
        if (Scroller.HorizontalScrollBarVisibility == ScrollBarVisibility.Disabled
            && Scroller.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled)
            return;
        double scale = Math.Max(0.15, ZoomTransform.ScaleX);
        Scroller.ScrollToHorizontalOffset(Math.Max(0, canvasPoint.X * scale - Scroller.ViewportWidth / 2));
        Scroller.ScrollToVerticalOffset(Math.Max(0, canvasPoint.Y * scale - Scroller.ViewportHeight / 2));
    }

    /// <summary>
    /// The wheel zooms instead of scrolling, by a fixed 0.12 per event whatever the delta size;
    /// over a scroll bar it is left to scroll.
    /// </summary>
    private void VisualMap_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.OriginalSource is DependencyObject src && IsInScrollBar(src))
            return;
        e.Handled = true;
        SetZoom(VisualMapLayoutStore.Zoom + (e.Delta > 0 ? 0.12 : -0.12));
    }

    /// <summary>
    /// During a drag, item moves get the Move effect and file drops the Copy effect, and both
    /// highlight the workspace under the pointer; anything else gets no effect and clears the
    /// highlight.
    /// </summary>
    private void VisualMap_OnPreviewDragOver(object sender, DragEventArgs e)
    {
        if (IsItemMoveDrag(e))
        {
            e.Effects = DragDropEffects.Move;
            HighlightWorkspaceAt(e.GetPosition(MapCanvas));
            e.Handled = true;
            return;
        }

        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.None;
            ClearDropHighlight();
            return;
        }
        e.Effects = DragDropEffects.Copy;
        HighlightWorkspaceAt(e.GetPosition(MapCanvas));
        e.Handled = true;
    }

    public static bool IsItemMoveDrag(DragEventArgs e) =>
        e.Data.GetDataPresent(ItemMoveFormat);

    /// <summary>Completes an item drag-and-drop between workspace cards.</summary>
    public bool TryCompleteItemMove(DragEventArgs e)
    {
        // Returns false only when the drag is not an item move; otherwise it consumes the drop and
        // returns true even when it does nothing. It does nothing for no target box, the same
        // workspace (keys compared case-insensitively), a target named "Deleted Items", a form, or
        // a declined confirmation.
        if (!IsItemMoveDrag(e) || e.Data.GetData(ItemMoveFormat) is not VisualItemMoveRequest move)
            return false;

        // The target is hit-tested again at the drop point because the last DragOver highlight may
        // be out of date.
        HighlightWorkspaceAt(e.GetPosition(MapCanvas));
        var target = _dropTarget?.Workspace;
        ClearDropHighlight();
        _itemDragCandidate = null;
        _itemDragSource = null;

        if (target is null || move.Source is null
            || string.Equals(target.LayoutKey, move.Source.LayoutKey, StringComparison.OrdinalIgnoreCase)
            || string.Equals(target.Name, "Deleted Items", StringComparison.OrdinalIgnoreCase))
            return true;

        // Forms are refused with a message instead of being sent on as a move.
        if (move.Item.IsForm)
        {
            MessageBox.Show("Forms stay with their parent sheet and cannot be moved on their own.",
                "Move", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        if (!ConfirmWindow.AskSimple(Window.GetWindow(this), "Move item",
                $"Move “{move.Item.Name}” to “{target.Name}”?",
                $"This moves it from “{move.Source.Name}” to “{target.Name}” in Smartsheet.",
                "Move"))
            return true;

        // Only a confirmed move is raised, with the resolved target; carrying out the move is the
        // subscriber's job.
        ItemMoveRequested?.Invoke(this, new VisualItemMoveRequest
        {
            Item = move.Item,
            Source = move.Source,
            Target = target
        });
        return true;
    }

    /// <summary>
    /// Fits all boxes in view now, without resetting positions.
    /// </summary>
    private void ZoomToFit_OnClick(object sender, RoutedEventArgs e) => FitContentInView();

    /// <summary>
    /// Clears the saved layout and camera, returns pad, scroll and zoom to the constructor
    /// defaults, and sets _forceFit so the rebuild lays the boxes out afresh and fits them.
    /// </summary>
    private void ResetLayout_OnClick(object sender, RoutedEventArgs e)
    {
        VisualMapLayoutStore.Reset();
        _forceFit = true;
        _didCenterPan = false;
        _worldPadX = 420;
        _worldPadY = 360;
        _savedScrollX = 0;
        _savedScrollY = 0;
        ZoomTransform.ScaleX = 1;
        ZoomTransform.ScaleY = 1;
        QueueRebuild();
    }

    /// <summary>
    /// DragLeave also fires when the pointer crosses from one child element to another, so the
    /// highlight is cleared only once the pointer is truly outside this control.
    /// </summary>
    private void VisualMap_OnPreviewDragLeave(object sender, DragEventArgs e)
    {
        var pos = e.GetPosition(this);
        if (pos.X < 0 || pos.Y < 0 || pos.X > ActualWidth || pos.Y > ActualHeight)
            ClearDropHighlight();
    }

    /// <summary>Highlights the workspace card under the given point (map coords).</summary>
    public void HighlightDropTarget(DragEventArgs e) => HighlightWorkspaceAt(e.GetPosition(MapCanvas));

    /// <summary>
    /// Workspace card under the pointer for file/folder drops, with highlight.
    /// </summary>
    public bool TryGetDropWorkspace(DragEventArgs e, out VisualWorkspaceGroup? workspace)
    {
        // Leaves the box under the point highlighted and returns its workspace; false when the
        // point is over an owner pill or no box.
        HighlightWorkspaceAt(e.GetPosition(MapCanvas));
        workspace = _dropTarget?.Workspace;
        return workspace is not null;
    }

    /// <summary>
    /// Highlights the first workspace box, in _nodes order, whose canvas rectangle contains the
    /// point; owner pills are never targets.
    /// </summary>
    private void HighlightWorkspaceAt(Point canvasPoint)
    {
        PlacedNode? hit = null;
        foreach (var node in _nodes.Where(n => !n.IsOwner && n.Workspace is not null))
        {
            if (VisualBounds(node).Contains(canvasPoint))
            {
                hit = node;
                break;
            }
        }

        // Same target as before: nothing is restyled, which avoids making new brushes on every
        // DragOver.
        if (ReferenceEquals(hit, _dropTarget))
            return;

        // The previous target goes back to the default workspace look before the new one is
        // highlighted.
        ClearDropHighlight();
        _dropTarget = hit;
        if (_dropTarget?.Element is Border border)
        {
            border.BorderBrush = (Brush)FindResource("BrandBrush");
            border.BorderThickness = new Thickness(3);
            border.Background = new SolidColorBrush(Color.FromRgb(219, 234, 254));
        }
    }

    /// <summary>Clears workspace drop highlight (call when drag ends outside the map).</summary>
    public void ClearDropHighlightPublic() => ClearDropHighlight();

    /// <summary>
    /// Resets the current target box to the default workspace border and background and forgets it.
    /// </summary>
    private void ClearDropHighlight()
    {
        if (_dropTarget?.Element is Border border)
        {
            border.BorderBrush = new SolidColorBrush(Color.FromRgb(215, 222, 229));
            border.BorderThickness = new Thickness(1);
            border.Background = new SolidColorBrush(Color.FromRgb(238, 242, 246));
        }
        _dropTarget = null;
    }

    /// <summary>
    /// Exports the map canvas to a PDF at zoom 1 and opens it. The finally block puts the previous
    /// stored zoom back even when the export fails. Errors are logged and shown, not thrown.
    /// </summary>
    private void PrintPdf_OnClick(object sender, RoutedEventArgs e)
    {
        // Only this map tab — never the main window, sidebar, or tree.
        // Export at 1:1 zoom so every box and connector fits the page clearly.
        double zoomBefore = VisualMapLayoutStore.Zoom;
        try
        {
            ZoomTransform.ScaleX = 1;
            ZoomTransform.ScaleY = 1;
            // UpdateLayout applies the 1:1 scale before the canvas is handed to the exporter.
            MapCanvas.UpdateLayout();

            // These counts use every owner and workspace, including empty ones that the map itself
            // hides.
            var owners = (OwnerGroups ?? []).ToList();
            var info = new VisualMapPdfInfo
            {
                Title = "SheetExplorer Visual Map",
                Account = ((Window.GetWindow(this))?.DataContext as MainViewModel)?.UserEmail ?? "",
                GeneratedAt = DateTimeOffset.Now,
                OwnerCount = owners.Count,
                WorkspaceCount = owners.Sum(o => o.Workspaces.Count),
                ItemCount = owners.Sum(o => o.Workspaces.Sum(w => w.Items.Count)),
                OwnerSummaries = owners
                    .Select(o => $"{o.OwnerLabel} ({o.Workspaces.Sum(w => w.Items.Count)})")
                    .ToList()
            };

            // The returned path is shown in the status text when the window's DataContext is a
            // MainViewModel.
            var path = VisualMapPdf.ExportAndOpen(MapCanvas, info);
            if ((Window.GetWindow(this))?.DataContext is MainViewModel vm)
                vm.StatusText = "Opened visual PDF: " + path;
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            MessageBox.Show("Could not create the PDF.\n" + ex.Message, "Print to PDF",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ZoomTransform.ScaleX = zoomBefore;
            ZoomTransform.ScaleY = zoomBefore;
        }
    }

    /// <summary>
    /// One box on the map. X and Y are world coordinates, so canvas position is X plus _worldPadX.
    /// Width and Height are the measured size, at least 160 by 48, and Bounds is the world
    /// rectangle. Key is the layout-store key, and ParentKey is the owner's key for a workspace and
    /// null for an owner.
    /// </summary>
    private sealed class PlacedNode
    {
        public string Key { get; set; } = "";
        public string? ParentKey { get; set; }
        public FrameworkElement Element { get; set; } = null!;
        public bool IsOwner { get; set; }
        public VisualWorkspaceGroup? Workspace { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Rect Bounds => new(X, Y, Width, Height);
    }
}
