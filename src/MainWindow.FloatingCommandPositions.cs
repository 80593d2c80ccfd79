using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Data;
using System.Windows.Input;
using System.Threading.Tasks;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using ControlTemplate=System.Windows.Controls.ControlTemplate;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    private async Task LoadFloatingCommandsCore()
    {
        if(Application.Current is not App app)return;
        var profile=PersonalContact is { } contact?PersonalToolbarStore.Key(contact):"Default";
        var key=profile+"/floating-board";
        // Reloading the same profile is skipped so commands already on the board, with their
        // unsaved moves, are not discarded.
        if(_floatingProfile==key)return;
        FloatingBoardCommands.Children.Clear();
        _floatingCommands.Clear();
        // The key is set before the await so a later call for another contact changes it and this
        // load can tell it is stale.
        _floatingProfile=key;
        try
        {
            var stored=await app.PersonalToolbars.Read(key);
            // Another load began during the read; its result wins and this one stops without
            // touching the board.
            if(_floatingProfile!=key)return;
            // At most 100 entries are restored; a missing store yields an empty board.
            foreach(var value in (stored??[]).Take(100))
            {
                FloatingCommand? saved;
                try{saved=JsonSerializer.Deserialize<FloatingCommand>(value);}
                catch(JsonException){continue;}
                // Entries for actions this user no longer has, with non-finite coordinates, or
                // repeating an id already placed are dropped instead of failing the whole load.
                if(saved is null||!_personalActions.ContainsKey(saved.Id)
                    ||!double.IsFinite(saved.X)||!double.IsFinite(saved.Y)||_floatingCommands.ContainsKey(saved.Id))continue;
                // Stored positions are fractions of the board size, clamped to 0..1; for example
                // X=0.25 on an 800-wide board places the left edge at 200. The clamped fraction is
                // kept as state, so saving writes it back unchanged.
                PlaceFloatingCommand(saved.Id,
                    new Point(Math.Clamp(saved.X,0,1)*FloatingBoardCommands.ActualWidth,
                        Math.Clamp(saved.Y,0,1)*FloatingBoardCommands.ActualHeight),
                    saved with{X=Math.Clamp(saved.X,0,1),Y=Math.Clamp(saved.Y,0,1)});
            }
        }
        catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or JsonException or COMException)
        {
            // Clearing the key lets the next call retry the load instead of treating this profile
            // as already loaded.
            if(_floatingProfile==key)_floatingProfile=null;
            if(DataContext is MainWindowViewModel viewModel)
                viewModel.Status="Freie Befehlsfelder konnten nicht geladen werden: "+ex.Message;
        }
    }
    private async Task<bool>SaveFloatingCommands()
    {
        var load=_floatingLoadTask;
        // A reset or save issued while the profile is still loading waits for it, so a half-loaded
        // set is never written over the stored layout.
        if(load is not null&&!load.IsCompleted)await load;
        // With no resolved profile there is nowhere to write; this counts as success only when
        // nothing is placed, so unsaved commands report failure.
        if(Application.Current is not App app||_floatingProfile is null)return _floatingCommands.Count==0;
        var data=_floatingCommands.Values.Select(entry=>JsonSerializer.Serialize(entry.state)).ToArray();
        try{await app.PersonalToolbars.Save(_floatingProfile,data);return true;}
        catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or JsonException or COMException)
        {
            if(DataContext is MainWindowViewModel viewModel)viewModel.Status="Freie Befehlsfelder konnten nicht gespeichert werden: "+ex.Message;
            return false;
        }
    }
    /// <summary>
    /// X and Y are fractions of the board width and height, not pixels, so a layout survives a
    /// change of window size.
    /// </summary>
    private sealed record FloatingCommand(string Id,double X,double Y);

    /// <summary>
    /// A given saved position is placed without snapping and stored as is; a user drop snaps and
    /// records the resulting position. An id already on the board is moved instead of duplicated.
    /// </summary>
    private void PlaceFloatingCommand(string id,Point point,FloatingCommand? savedPosition=null)
    {
        if(!_personalActions.TryGetValue(id,out var action))return;
        if(_floatingCommands.TryGetValue(id,out var existing))
        {
            PositionFloatingFrame(existing.frame,point,savedPosition is null);
            if(savedPosition is not null)_floatingCommands[id]=(existing.frame,savedPosition);
            else RememberFloatingPosition(id,existing.frame);
            return;
        }
        var button=CreateToolbarButton(action);
        button.ContentTemplate=(DataTemplate)FindResource("ActionContentTemplate");
        button.MaxWidth=260;button.Padding=new(6,4,6,4);
        foreach(var property in new[]{Control.BackgroundProperty,Control.ForegroundProperty,Control.BorderBrushProperty})
            button.SetBinding(property,new Binding{Source=action.Source,Path=new(property)});
        var close=new Button{Content="×",Width=22,Height=22,MinWidth=0,MinHeight=0,Padding=new(0),
            Margin=new(2),ToolTip="Dieses freie Befehlsfeld entfernen"};
        var surface=new DockPanel();
        DockPanel.SetDock(close,Dock.Right);
        surface.Children.Add(close);
        surface.Children.Add(button);
        var frame=new Border{Child=surface,Background=Brushes.WhiteSmoke,BorderBrush=Brushes.SlateGray,
            BorderThickness=new(1),CornerRadius=new(4),Padding=new(2),
            ToolTip="Klicken führt den Befehl aus. Mit gedrückter linker Maustaste ziehen verschiebt das Feld."};
        FloatingBoardCommands.Children.Add(frame);
        // Measuring before placing gives a DesiredSize for clamping, since RenderSize is still
        // zero before the first layout pass.
        frame.Measure(new(double.PositiveInfinity,double.PositiveInfinity));
        // An entry must exist before RememberFloatingPosition, which overwrites it with the
        // measured position.
        _floatingCommands[id]=(frame,savedPosition??new(id,0,0));
        PositionFloatingFrame(frame,point,savedPosition is null);
        if(savedPosition is null)RememberFloatingPosition(id,frame);
        FloatingCommandVisibility.Update(frame,action.Source);
        frame.Loaded+=(_,_)=>FloatingCommandVisibility.Update(frame,action.Source);
        close.Click+=async(_,e)=>
        {
            e.Handled=true;
            // A second click on a removed field finds no entry and does nothing.
            if(!_floatingCommands.TryGetValue(id,out var removed))return;
            // The profile is captured so undo and redo only act while the same contact's layout is
            // shown.
            var profile=_floatingProfile;
            FloatingBoardCommands.Children.Remove(frame);_floatingCommands.Remove(id);
            if(DataContext is MainWindowViewModel viewModel)viewModel.RecordInterfaceEdit(
                ()=>{PlaceFloatingCommand(id,new(removed.state.X*FloatingBoardCommands.ActualWidth,
                    removed.state.Y*FloatingBoardCommands.ActualHeight),removed.state);_=SaveFloatingCommands();},
                ()=>{if(_floatingCommands.Remove(id,out var added))FloatingBoardCommands.Children.Remove(added.frame);
                    _=SaveFloatingCommands();},()=>_floatingProfile==profile);
            await SaveFloatingCommands();
        };
        Point? pressedAt=null;Point origin=default;bool moving=false;
        frame.PreviewMouseLeftButtonDown+=(_,e)=>
        {
            // A press on the close button must not start a drag.
            if(close.IsMouseOver)return;
            pressedAt=e.GetPosition(FloatingBoardCommands);
            origin=new(Canvas.GetLeft(frame),Canvas.GetTop(frame));
        };
        // Registered with handledEventsToo so moves still arrive after the inner button has marked
        // them handled.
        frame.AddHandler(Mouse.PreviewMouseMoveEvent,new MouseEventHandler((_,e)=>
        {
            if(pressedAt is not {} started||e.LeftButton!=MouseButtonState.Pressed)return;
            var delta=e.GetPosition(FloatingBoardCommands)-started;
            if(!moving)
            {
                // Below the system drag distance the press stays a click on the button and no move
                // starts.
                if(Math.Abs(delta.X)<SystemParameters.MinimumHorizontalDragDistance
                    &&Math.Abs(delta.Y)<SystemParameters.MinimumVerticalDragDistance)return;
                // The button holds capture from its own press; it is released so the frame can
                // take over, and the command does not run on release.
                button.ReleaseMouseCapture();
                // If capture fails the gesture is dropped, so later moves without a press do
                // nothing.
                if(!frame.CaptureMouse()){pressedAt=null;return;}
                moving=true;frame.Cursor=Cursors.SizeAll;ShowFloatingPositionGrid(true);
            }
            PositionFloatingFrame(frame,origin+delta,true);
            RememberFloatingPosition(id,frame);
            e.Handled=true;
        }),true);
        frame.PreviewMouseLeftButtonUp+=async(_,e)=>
        {
            // A plain click ends here, leaving the button's own click handling untouched.
            pressedAt=null;if(!moving)return;
            moving=false;frame.Cursor=null;
            ShowFloatingPositionGrid(false);
            frame.ReleaseMouseCapture();e.Handled=true;
            RememberFloatingPosition(id,frame);await SaveFloatingCommands();
        };
        frame.LostMouseCapture+=async(sender,e)=>
        {
            // Only loss of the frame's own capture counts; events bubbling from children or a
            // capture just re-taken are ignored. A drag cut short is still saved at its last
            // recorded position.
            if(!ReferenceEquals(e.OriginalSource,frame)||frame.IsMouseCaptured)return;
            var wasMoving=moving;moving=false;pressedAt=null;frame.Cursor=null;ShowFloatingPositionGrid(false);
            if(wasMoving)await SaveFloatingCommands();
        };
    }
    /// <summary>
    /// Snapping only applies when align is set, i.e. for user placement; a 10-pixel grid rounds
    /// first, for example 137 becomes 140. The result is clamped so the whole frame stays inside
    /// the board, with the left/top edge at 0 when the frame is wider than the board.
    /// </summary>
    private void PositionFloatingFrame(Border frame,Point point,bool align=false)
    {
        if(align&&AlignFloatingButtons.IsChecked==true)
        {
            if(ShowFloatingCommandGrid.IsChecked==true)
                point=new(Math.Round(point.X/FloatingCommandGridStep)*FloatingCommandGridStep,Math.Round(point.Y/FloatingCommandGridStep)*FloatingCommandGridStep);
            point=FloatingPanelAlignment.Snap(FloatingBoardCommands,frame,point);
        }
        var size=frame.RenderSize.Width>0?frame.RenderSize:frame.DesiredSize;
        Canvas.SetLeft(frame,Math.Clamp(point.X,0,Math.Max(0,FloatingBoardCommands.ActualWidth-size.Width)));
        Canvas.SetTop(frame,Math.Clamp(point.Y,0,Math.Max(0,FloatingBoardCommands.ActualHeight-size.Height)));
    }
    /// <summary>
    /// Dividing by at least 1 avoids division by zero while the board has no size yet.
    /// </summary>
    private void RememberFloatingPosition(string id,Border frame)=>_floatingCommands[id]=(frame,new(id,
        Canvas.GetLeft(frame)/Math.Max(1,FloatingBoardCommands.ActualWidth),
        Canvas.GetTop(frame)/Math.Max(1,FloatingBoardCommands.ActualHeight)));
    private void RefreshFloatingCommandVisibility()
    {
        foreach(var (id,entry) in _floatingCommands)
            if(_personalActions.TryGetValue(id,out var action))
                FloatingCommandVisibility.Update(entry.frame,action.Source);
    }
    /// <summary>
    /// Waits for a running load so its results cannot reappear after the clear; the empty set is
    /// then saved.
    /// </summary>
    internal async Task<bool>ResetFloatingCommandPositions()
    {
        var load=_floatingLoadTask;
        if(load is not null&&!load.IsCompleted)await load;
        FloatingBoardCommands.Children.Clear();_floatingCommands.Clear();
        return await SaveFloatingCommands();
    }
    private async void ResetPersonalArrangementClick(object sender,RoutedEventArgs e)
    {
        var button=(Button)sender;
        var customer=(DataContext as MainWindowViewModel)?.CustomerDetails?.Contact??"aktueller Ansprechpartner";
        var scope=new ComboBox{SelectedIndex=0,Margin=new(0,10,0,10)};
        scope.Items.Add("Nur Ordner- und Schaltflächenpositionen");
        scope.Items.Add("Anordnung und persönliche Reglerwerte");
        var content=new StackPanel{Margin=new(18)};
        content.Children.Add(new TextBlock{Text=$"Grundstellung für {customer} wiederherstellen?",
            FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});
        content.Children.Add(scope);
        content.Children.Add(new TextBlock{
            Text="Gilt für Board IT Editor und Objektbearbeitung. Kundendaten, Projekte und Boards bleiben erhalten.",
            TextWrapping=TextWrapping.Wrap,MaxWidth=410});
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=
            System.Windows.HorizontalAlignment.Right,Margin=new(0,14,0,0)};
        var dialog=new Window{Owner=this,Title="Persönliche Grundstellung",Content=content,
            SizeToContent=SizeToContent.WidthAndHeight,ResizeMode=ResizeMode.NoResize,
            WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var cancel=new Button{Content="Abbrechen",IsCancel=true,Margin=new(4),Padding=new(10,5,10,5)};
        var reset=new Button{Content="Zurücksetzen",Margin=new(4),Padding=new(10,5,10,5)};
        reset.Click+=(_,_)=>dialog.DialogResult=true;
        actions.Children.Add(cancel);actions.Children.Add(reset);content.Children.Add(actions);
        // Index 1 in the scope box also resets personal slider values; index 0 only positions.
        if(dialog.ShowDialog()!=true)return;
        button.IsEnabled=false;
        try
        {
            // No status is set when preferences are missing or the reset reports failure.
            if(Application.Current is App { UserPreferences: { } preferences }&&
                await preferences.ResetToolLayout(scope.SelectedIndex==1)
                &&DataContext is MainWindowViewModel viewModel)
                viewModel.Status=scope.SelectedIndex==1?
                    "Persönliche Anordnung und Reglerwerte zurückgesetzt."
                    :"Persönliche Ordner- und Schaltflächenanordnung zurückgesetzt. Andere Einstellungen bleiben erhalten.";
        }
        finally{button.IsEnabled=true;}
    }
    private async void SaveCommandPositionsClick(object sender,RoutedEventArgs e)
    {
        var button=(Button)sender;
        button.IsEnabled=false;
        try
        {
            var saved=await SaveFloatingCommands();
            if(Application.Current is App { UserPreferences: { } preferences })
                saved &= await preferences.Flush();
            if(DataContext is MainWindowViewModel viewModel)
                viewModel.Status=saved?"Schaltflächenpositionen für diesen Benutzer gespeichert.":
                    "Schaltflächenpositionen konnten nicht vollständig gespeichert werden.";
        }
        finally{button.IsEnabled=true;}
    }

    private bool IsBindingToolActive=>_recessBoard is not null||_geometryTool is not null
        ||_labelBoard is not null||BoardSurface.IsMeasuring||BoardSurface.PanModeEnabled||ProtectionOverlay.IsDrawing
        ||MeasureBadgeEditing;
    private void RefreshBindingToolState()
    {
        var active=IsBindingToolActive;
        // Only a change between active and inactive refreshes the folder context, so frequent view
        // events stay cheap.
        if(_bindingToolActive==active)return;
        _bindingToolActive=active;
        RefreshFolderContext(false);
    }
    private void InitializeFolderCommandStrip()
    {
        // Registered with handledEventsToo so clicks the buttons consumed still update the tool
        // state.
        AddHandler(ButtonBase.ClickEvent,new RoutedEventHandler((_,_)=>QueueBindingToolRefresh()),true);
        PreviewKeyUp+=(_,_)=>QueueBindingToolRefresh();
        BoardSurface.ViewChanged+=(_,_)=>RefreshBindingToolState();
        ShowBoardDimensions.Checked+=(_,_)=>RefreshDepthLabelVisibility();
        ShowBoardDimensions.Unchecked+=(_,_)=>RefreshDepthLabelVisibility();
        ObjectArrangementFolder.Expanded+=(_,_)=>RefreshDepthLabelVisibility();
        ObjectArrangementFolder.Collapsed+=(_,_)=>RefreshDepthLabelVisibility();
        ShowBoardMeasures.Checked+=(_,_)=>RefreshMeasureBadgeButton();
        ShowBoardMeasures.Unchecked+=(_,_)=>RefreshMeasureBadgeButton();
        IsVisibleChanged+=(_,_)=>RefreshDepthLabelVisibility();
        StateChanged+=(_,_)=>RefreshDepthLabelVisibility();
        // Deferred to Loaded priority so the folder tree is built before it is searched; the strip
        // is created only once even if Loaded fires again.
        Loaded+=(_,_)=>Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,new Action(()=>
        {
            InitializeNewBoardDisplay();
            RefreshDepthLabelVisibility();
            if(_folderCommandStrip is not null)return;
            var folders=FindFolders(this).ToArray();
            _folderCommandStrip=new ShadowBoardDesigner.Services.FolderCommandStrip(
                folders,
                FolderCommandsHost,FolderCommandsBorder,FolderCommandsTitle,CanUseFolderCommand);
        }));
        DataContextChanged+=(_,e)=>
        {
            // Unsubscribing the old view model keeps it from driving this window after the
            // DataContext changes.
            if(e.OldValue is MainWindowViewModel old)old.PropertyChanged-=FolderContextChanged;
            if(e.NewValue is MainWindowViewModel viewModel)viewModel.PropertyChanged+=FolderContextChanged;
            RefreshFolderContext(true);
        };
        Closed+=(_,_)=>{if(_depthLabelDisplayBoard is not null)
                _depthLabelDisplayBoard.PropertyChanged-=DepthLabelBoardChanged;
            if(DataContext is MainWindowViewModel viewModel)viewModel.PropertyChanged-=FolderContextChanged;};
    }
    private void FolderContextChanged(object? sender,System.ComponentModel.PropertyChangedEventArgs e)
    {
        if(e.PropertyName==nameof(MainWindowViewModel.SelectedBoard))
            InitializeNewBoardDisplay();
        if(e.PropertyName is nameof(MainWindowViewModel.SelectedBoard)
            or nameof(MainWindowViewModel.SelectedBoardObject)or nameof(MainWindowViewModel.SelectedBoardObjects))
            SetArrowRotationMode(false);
        // A selection change refreshes the context fully; depth and count changes only refresh it
        // in part.
        if(e.PropertyName is nameof(MainWindowViewModel.SelectedBoard)
            or nameof(MainWindowViewModel.SelectedBoardObjects)
            or nameof(MainWindowViewModel.SelectedBoardObject)or nameof(MainWindowViewModel.IsBoardSurfaceSelected))
            RefreshFolderContext(true);
        else if(e.PropertyName is nameof(MainWindowViewModel.SelectedBoardDepths)
            or nameof(MainWindowViewModel.AnzahlObjekte))RefreshFolderContext(false);
    }
}
