/*
 * Lays out the items of an ItemsControl as flat 2D elements on the inside walls of a 3D tunnel,
 * and moves a camera along the tunnel. Each child element gets a Viewport2DVisual3D quad, kept in
 * _models in the same order as Children. BuildScene puts only the models in a window around the
 * current scroll set into the viewport, and CalculatePeiceLocation places each one.
 * ScrollPosition, from 0 to 1, sets the camera's Z position, and the flying methods animate it.
 * SelectItem pulls a clicked piece to the tunnel's center and copies the choice to the owning
 * Selector, whose own selection changes come back through OnItemsOwnerSelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Visual3DControls.Panel3D.Internal;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;

namespace Visual3DControls
{
    /// <summary>
    /// Pieces are grouped in sets of PeicesPerSide*3, and each set forms one ring of the tunnel.
    /// The first PeicesPerSide pieces go up the left wall, the next ones go left to right across
    /// the top, and the last ones go down the right wall. There is no floor. Each set sits 2 units
    /// further down -Z than the one before it.
    /// </summary>
    public class TunnelPanel3D : LogicalPanel
    {
        /// <summary>
        /// Index into _models of the piece pulled to the center, or -1 when there is none;
        /// SelectItem toggles it and OnItemsOwnerSelectionChanged copies the owner's SelectedIndex
        /// into it.
        /// </summary>
        public int selectedIndex = -1;
        #region Fields
        #region Private Fields
        private PerspectiveCamera Camera;
        /// <summary>
        /// Together with ViewingRangeStopIndex this forms a half-open range [start, stop) into
        /// _models, the models currently placed in the viewport; BuildScene compares it with its
        /// previous value to decide whether to rebuild.
        /// </summary>
        private int ViewRangeStartIndex=0;
        private int ViewingRangeStopIndex;
        private AnimationClock flyingClock;
        /// <summary>
        /// Camera Z at ScrollPosition 0 and 1, and the value interpolated between them for the
        /// current ScrollPosition; all three are set by SetCameraZStartStopValues.
        /// </summary>
        private double zCameraStart=0;
        private double zCameraCurrent =0;
        private double zCameraEnd=0;
        /// <summary>
        /// Forces the next BuildScene to rebuild even when the visible index range has not moved;
        /// BuildScene clears it after a rebuild.
        /// </summary>
        private bool needsUpdate;
        private bool isFlying=false;
        private static readonly Point ORIGIN_POINT = new Point(0, 0);
        /// <summary>
        /// The viewport is added as a visual child lazily, on the first measure pass, and only
        /// once.
        /// </summary>
        private bool _hasAddedViewport;
        private readonly Viewport3DEx _viewport;
        /// <summary>
        /// Maps each child element to its quad. The pair in this map and _models must be changed
        /// together: AddModelForElement and RemoveModelForElement update both.
        /// </summary>
        public readonly Dictionary<UIElement, Viewport2DVisual3D> _elementTo3DModelMap = new Dictionary<UIElement, Viewport2DVisual3D>();
        public readonly List<Viewport2DVisual3D> _models = new List<Viewport2DVisual3D>();
        private Selector _itemsOwner;
        #endregion
        #region Dependancy Fields

        /// <summary>
        /// While true, BuildScene does nothing, so scrolling during the move-to-front storyboard
        /// does not replace model transforms that the storyboard is animating.
        /// </summary>
        public bool isMoveingPeiceIntoView = false ;
        public static readonly RoutedEvent ItemsHostLoadedEvent = EventManager.RegisterRoutedEvent("ItemsHostLoaded", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TunnelPanel3D));
        public static readonly RoutedEvent ScrollPositionChangedEvent = EventManager.RegisterRoutedEvent("ScrollPositionChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TunnelPanel3D));

        /// <summary>
        /// Number of pieces on each of the three walls per ring; a ring therefore holds three times
        /// this many pieces (9 for the default of 3).
        /// </summary>
        public static readonly DependencyProperty PeicesPerSideProperty = DependencyProperty.Register("PeicesPerSide", typeof(int), typeof(TunnelPanel3D), new UIPropertyMetadata(3, OnPeicesPerSideChanged));
        /// <summary>
        /// How many rings ahead of the current one are kept in the viewport;
        /// SetViewRangeStartStopIndex adds this many sets beyond the one the camera is in.
        /// </summary>
        public static readonly DependencyProperty VirtualizingDepthProperty = DependencyProperty.Register("VirtualizingDepth", typeof(int), typeof(TunnelPanel3D), new UIPropertyMetadata(5,OnVirtualizingDepthChanged));

        /// <summary>
        /// Runs from 0 (camera at the first ring) to 1 (camera at the last full ring); every change
        /// moves the camera and may rebuild the scene.
        /// </summary>
        public static readonly DependencyProperty ScrollPositionProperty = DependencyProperty.Register("ScrollPosition", typeof(double), typeof(TunnelPanel3D), new UIPropertyMetadata((double)0,OnScrollPositionChanged));
        /// <summary>
        /// Speed ratio for BeginFlying's 10-second animation; z3DAnimation_CurrentTimeInvalidated
        /// applies it again on each tick, so a change takes effect during a flight.
        /// </summary>
        public static readonly DependencyProperty FlyingSpeedProperty = DependencyProperty.Register("FlyingSpeed", typeof(double), typeof(TunnelPanel3D), new UIPropertyMetadata((double)(1)));
        public static readonly DependencyProperty AutoAdjustOpacityProperty = DependencyProperty.Register("AutoAdjustOpacity", typeof(bool), typeof(TunnelPanel3D), new UIPropertyMetadata(true, (depObj, e) => (depObj as TunnelPanel3D).BuildScene()));
        #endregion
        #endregion
         
        #region Constructors
        static TunnelPanel3D()
        {
            // Makes the control look up its default style under its own type key.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(TunnelPanel3D), new FrameworkPropertyMetadata(typeof(TunnelPanel3D)));
        }
        public TunnelPanel3D()
        {
            // The viewport is created once per panel, with white ambient light as its only light,
            // so the hosted elements render in their own colors.
            _viewport = CreateViewport();
            this.Loaded += new RoutedEventHandler(OnLoaded);
            this.MouseDown += new System.Windows.Input.MouseButtonEventHandler(TunnelPanel3D_MouseDown);
        }
        #endregion
        #region Events
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // ItemsHostLoaded is raised only when the panel serves as an ItemsControl's items
            // host.
            if (ItemsControl.GetItemsOwner(this) != null)
                RaiseEvent(new RoutedEventArgs(ItemsHostLoadedEvent));
        }

        static Viewport3DEx CreateViewport()
        {
            return new Viewport3DEx { Children = { new ModelVisual3D { Content = new AmbientLight(Colors.White) } } };
        }
        protected override void OnIsItemsHostChanged(bool oldIsItemsHost, bool newIsItemsHost)
        {
            // On an items-host change, the handler is unhooked from the old owner before a new
            // Selector owner is hooked up, so the panel never listens to two owners. Owners that
            // are not Selectors are ignored.
            base.OnIsItemsHostChanged(oldIsItemsHost, newIsItemsHost);
            if (oldIsItemsHost)
            {
                if (_itemsOwner != null)
                {
                    _itemsOwner.SelectionChanged -= new SelectionChangedEventHandler(OnItemsOwnerSelectionChanged);
                    _itemsOwner = null;
                }
            }
            if (newIsItemsHost)
            {
                _itemsOwner = ItemsControl.GetItemsOwner(this) as Selector;
                if (_itemsOwner != null)
                {
                    _itemsOwner.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(OnItemsOwnerSelectionChanged);
                }
            }
        }
        void OnItemsOwnerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Leaves when there is no owner or no selection, or while containers are not yet
            // available; ContainerFromIndex needs generated containers.
            if (_itemsOwner == null || _itemsOwner.SelectedIndex < 0 || _itemsOwner.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated && _itemsOwner.ItemContainerGenerator.Status != GeneratorStatus.GeneratingContainers)
                return;
            var element = _itemsOwner.ItemContainerGenerator.ContainerFromIndex(_itemsOwner.SelectedIndex) as UIElement;
            if (element == null) return;
            
            System.Diagnostics.Debug.Assert(_elementTo3DModelMap.ContainsKey(element), "Why does the map not contain this element?");
            var model = _elementTo3DModelMap[element];
            
            // Only a real change of index rebuilds. When SelectItem pushes its own choice into the
            // owner through MoveItems_SetItemsOwnerSelectedItem, the indices already match, so the
            // update does not loop back.
            bool needsRebuild = !(selectedIndex == _itemsOwner.SelectedIndex);
            selectedIndex = _itemsOwner.SelectedIndex;
            
            // Change focus to the selected index
            if (needsRebuild)
            {
                // needsUpdate makes BuildScene rerun ConfigureModel so the newly selected index
                // gets the centered transform, after which the camera scrolls to that item's ring.
                needsUpdate = true;
                BuildScene(model);
                SetScrollPositionToItem(selectedIndex);
            }
        }
        private void SetScrollPositionToItem(int itemIndex)
        {
            // Converts an item index to the ScrollPosition of the start of its ring. For example,
            // with 27 children and PeicesPerSide 3 there are 3 sets, so item 10 is in set 1 and
            // the result is 1/3. With fewer children than one set, visibleDepthInSets is 0, 1/0 is
            // infinity, and the position falls back to 0.
            int visibleDepthInSets = (int)Math.Floor(Children.Count / (PeicesPerSide*3d));
            int currentSet = (int)Math.Floor((double)itemIndex / (PeicesPerSide*3));
            double scrollToValue = 1 /(double)visibleDepthInSets;
            double calculatedValue = double.IsInfinity(scrollToValue) ? 0 : currentSet*scrollToValue; 
            ScrollPosition = calculatedValue;
        }
        public void MoveItems_SetItemsOwnerSelectedItem()
        {
      
            // Copies selectedIndex to the owner. -1 clears the owner's selection; otherwise the
            // owner gets the element itself when it is one of its Items, or else the element's
            // DataContext, which covers data-bound items whose containers are the children.
            if (selectedIndex == -1)
            {
                if (_itemsOwner != null)
                    _itemsOwner.SelectedItem = null;
            }
            else
            {

                // Does nothing while the viewport holds no models, even though _models may still
                // have entries.
                if ((_itemsOwner == null) || (_viewport.ModelCount == 0))
                    return;
                FrameworkElement selectedItem = _models[selectedIndex].Visual as FrameworkElement;
                if (selectedItem != null)
                {
                    if (_itemsOwner.Items.Contains(selectedItem))
                    {
                        _itemsOwner.SelectedItem = selectedItem;
                    }
                    else
                        _itemsOwner.SelectedItem = selectedItem.DataContext;
                }
            }

        }

        public event RoutedEventHandler ItemsHostLoaded { add { AddHandler(ItemsHostLoadedEvent, value); } remove { RemoveHandler(ItemsHostLoadedEvent, value); } }
        public event RoutedEventHandler ScrollPositionChanged { add { AddHandler(ScrollPositionChangedEvent, value); } remove { RemoveHandler(ScrollPositionChangedEvent, value); } }
        protected override Size ArrangeOverride(Size finalSize)
        {
            // The whole panel area goes to the viewport. The children are shown only as textures
            // on the 3D quads, not arranged as 2D elements.
            _viewport.Arrange(new Rect(ORIGIN_POINT, finalSize));
            return finalSize;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Adding the viewport as a visual child here, rather than in the constructor, delays
            // it until the first layout pass; the flag stops it from being added twice.
            if (!_hasAddedViewport)
            {
                _hasAddedViewport = true;
                AddVisualChild(_viewport);
            }
            _viewport.Measure(availableSize);
            return _viewport.DesiredSize;
        }
        protected override void OnLogicalChildrenChanged(UIElement elementAdded, UIElement elementRemoved)
        {
            // The viewport itself is never given a model; only real children are mirrored into
            // _models.
            if (elementAdded == _viewport)
                return;

            // The map checks skip elements that already have a model on add, or have none on
            // remove, so repeated notifications change nothing.
            bool hasAddingElementMap = (elementAdded != null && !_elementTo3DModelMap.ContainsKey(elementAdded));
            if (hasAddingElementMap)
                AddModelForElement(elementAdded);
            bool hasRemovingElementMap = (elementRemoved != null && _elementTo3DModelMap.ContainsKey(elementRemoved));

            if (hasRemovingElementMap)
                RemoveModelForElement(elementRemoved);
            
        }

        void AddModelForElement(UIElement element)
        {
            Viewport2DVisual3D newModel = BuildModel(element);
            // The model goes into _models at the element's index in Children, so model indices
            // stay equal to child and item indices, which SelectItem and
            // MoveItems_SetItemsOwnerSelectedItem rely on.
            int insertIndex = Children.IndexOf(element);

            _models.Insert(insertIndex, newModel);
            _elementTo3DModelMap.Add(element, newModel);

            Viewport2DVisual3D frontModel = (_viewport.ModelCount > 0) ? _viewport.FrontModel : newModel;
            // A new child can change how many full sets exist, so the camera's Z range is
            // recomputed and the camera moved before a forced rebuild.
            SetCameraZStartStopValues();
            PosistionCamera();
            needsUpdate = true;
            BuildScene(frontModel);
        }
        void RemoveModelForElement(UIElement element)
        {
            Viewport2DVisual3D removingModel = _elementTo3DModelMap[element];
            _models.Remove(removingModel);
            _elementTo3DModelMap.Remove(element);
            // A rebuild is needed only when the removed model was on screen; the visible range
            // itself is recalculated inside BuildScene.
            if (_viewport.Children.Contains(removingModel))
            {
                _viewport.Children.Remove(removingModel);
                BuildScene();
            }
        }
        Viewport2DVisual3D BuildModel(UIElement element)
        {
            // Builds a 2-by-2 quad at Z 0 from (-1,-1) to (1,1). The texture coordinate (0,0), the
            // element's top-left corner, is mapped to the position (-1,1), so the element appears
            // upright. The plain TranslateTransform3D is only a placeholder: ConfigureModel
            // replaces it with a Transform3DGroup, which ClearItem and SelectItem expect.
            Viewport2DVisual3D model = new Viewport2DVisual3D
            {
                Geometry = new MeshGeometry3D
                {
                    TriangleIndices = new Int32Collection { 0, 1, 2, 2, 3, 0 },
                    TextureCoordinates = new PointCollection 
                    { 
                        new Point(0, 1), 
                        new Point(1, 1), 
                        new Point(1, 0), 
                        new Point(0, 0) 
                    },
                    Positions = new Point3DCollection 
                    { 
                        new Point3D(-1, -1, 0), 
                        new Point3D(1, -1, 0), 
                        new Point3D(1, 1, 0), 
                        new Point3D(-1, 1, 0) 
                    }
                },
                Material = new DiffuseMaterial(),
                Transform = new TranslateTransform3D(),
                Visual = element
            };
            // Marks the DiffuseMaterial as the one that shows the hosted element, so the quad
            // draws the live 2D element.
            Viewport2DVisual3D.SetIsVisualHostMaterial(model.Material, true);
            return model;
        }
        #endregion

        #region Camera
        private void PosistionCamera()
        {
            // The camera is created once at the current Z, looking down -Z with +Y up and a
            // 90-degree field of view; later calls only move it along Z.
            if (Camera == null)
            {
                Camera = new PerspectiveCamera(new Point3D(0.0, 0.0, zCameraCurrent), new Vector3D(0.0, 0.0, -1.0), new Vector3D(0.0, 1.0, 0.0), 90);
            }
            else
            {
                Camera.Position = new Point3D(0.0, 0.0, zCameraCurrent);
            }
            // The camera is assigned to the viewport only when it is not already that viewport's
            // camera.
            if(_viewport.Camera != Camera)
                _viewport.Camera = Camera;
        }
        #endregion
        #region Dependancy Properties
        public int PeicesPerSide
        {
            get { return (int)GetValue(PeicesPerSideProperty); }
            set { SetValue(PeicesPerSideProperty, value); }
        }
        private static void OnPeicesPerSideChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            TunnelPanel3D t3d = (depObj as TunnelPanel3D);
            // Changing the ring size changes every piece's position and the number of sets, so the
            // scene is rebuilt and then the camera's Z range is recomputed.
            t3d.needsUpdate = true;
            t3d.BuildScene();
            t3d.SetCameraZStartStopValues();
            t3d.PosistionCamera();
        }
        public int VirtualizingDepth
        {
            get { return (int)GetValue(VirtualizingDepthProperty); }
            set { SetValue(VirtualizingDepthProperty, value); }
        }
        private static void OnVirtualizingDepthChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            TunnelPanel3D t3d = (depObj as TunnelPanel3D);
            // Calls the private BuildScene, which rebuilds only when the viewport already holds
            // models; the visible range is then recalculated with the new depth.
            t3d.BuildScene();
        }
        public double ScrollPosition
        {
            get { return (double)GetValue(ScrollPositionProperty); }
            set { SetValue(ScrollPositionProperty, value); }
        }
        private static void OnScrollPositionChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
        {
            TunnelPanel3D t3d = (depObj as TunnelPanel3D);
            // Runs on every change, including each frame of a flight. The camera Z is updated
            // first, then the visible window is rebuilt, and finally ScrollPositionChanged is
            // raised.
            t3d.SetCameraZStartStopValues();
            t3d.PosistionCamera();
            t3d.BuildScene();
            t3d.RaiseEvent(new RoutedEventArgs(ScrollPositionChangedEvent));
        }
        public double FlyingSpeed
        {
            get { return (double)GetValue(FlyingSpeedProperty); }
            set { SetValue(FlyingSpeedProperty, value); }
        }
        public bool AutoAdjustOpacity
        {
            get { return (bool)GetValue(AutoAdjustOpacityProperty); }
            set { SetValue(AutoAdjustOpacityProperty, value); }
        }
        #endregion
        
        #region Animation/Flying
        public void FlyForward()
        {
            StopFlying();
            // A full flight starts only when the camera is not already at the end it would fly to.
            if (ScrollPosition != 1)
                BeginFlying(true);
        }
        /// <summary>
        /// Target of the last FlyOne animation, used to skip ahead when a step would land on the
        /// value the previous step was already aiming at.
        /// </summary>
        private double oldFlyToValue;
        public void FlyToNext()
        {
            StopFlying();
            if (ScrollPosition != 1)
                FlyOne(true);
        }
        public void FlyBackward()
        {
            StopFlying();
            if (ScrollPosition != 0)
                BeginFlying(false);

        }
        public void FlyToPrevious()
        {
            StopFlying();
            if (ScrollPosition != 0)
                FlyOne(false);
        }
        public void StopFlying()
        {
            // The clock is stopped only during a flight; flyingClock comes from the
            // CurrentTimeInvalidated handlers.
            if (isFlying)
            {
                isFlying = false;
                flyingClock.Controller.Stop();
            }
            flyingClock = null;
            // Copies the animated value into the local value before the animation is removed.
            // Removing the animation first would make ScrollPosition jump back to its old base
            // value.
            ScrollPosition=ScrollPosition;
            BeginAnimation(TunnelPanel3D.ScrollPositionProperty, null);

        }
        private void FlyOne(bool isForward)
        {
            StopFlying();
            // Steps one ring forward or back. With 3 sets and ScrollPosition 0.5, currentSet is
            // floor(1.5) = 1 and the step is 1/3, so next is 2/3 and previous is 0. Targets are
            // then clamped to the range 0 to 1.
            int visibleDepthInSets = (int)Math.Floor(Children.Count / (PeicesPerSide*3d));
            int currentSet = (int)Math.Floor(visibleDepthInSets * ScrollPosition);
            double scrollToValue = 1 / (double)(visibleDepthInSets);
            double nextSetScrollValue=scrollToValue * (currentSet+1);
            double prevSetScrollValue=scrollToValue*(currentSet-1);

            // when between two sets of newly visible peices, go to the next set
            nextSetScrollValue = (oldFlyToValue == nextSetScrollValue) ? (nextSetScrollValue + scrollToValue) : nextSetScrollValue;
            prevSetScrollValue = (oldFlyToValue == prevSetScrollValue) ? (prevSetScrollValue - scrollToValue) : prevSetScrollValue;

            // make sure we stay within bounds
            nextSetScrollValue = (nextSetScrollValue > 1) ? 1 : nextSetScrollValue;
            prevSetScrollValue = (prevSetScrollValue < 0) ? 0 : prevSetScrollValue;


            DoubleAnimation zDA = new DoubleAnimation
            {
                To = isForward ? nextSetScrollValue : prevSetScrollValue,
                AccelerationRatio = .2,
                DecelerationRatio = .4,
                Duration = new Duration(new TimeSpan(0, 0, 0,0,500))
            };
            // Any running ScrollPosition animation is cleared first, so the new one starts from
            // the current value. Handlers are removed before being added so none is attached
            // twice.
            this.BeginAnimation(TunnelPanel3D.ScrollPositionProperty, null);
            zDA.CurrentTimeInvalidated -= new EventHandler(moveOneAnimation_CurrentTimeInvalidated);
            zDA.CurrentTimeInvalidated += new EventHandler(moveOneAnimation_CurrentTimeInvalidated);
            zDA.Completed -= new EventHandler(moveOneAnimation_Completed);
            zDA.Completed += new EventHandler(moveOneAnimation_Completed);
            // Recorded before the animation starts, for the next FlyOne call to compare against.
            oldFlyToValue = isForward ? nextSetScrollValue : prevSetScrollValue;
            isFlying = true; 
            this.BeginAnimation(TunnelPanel3D.ScrollPositionProperty, zDA);
        }

        void moveOneAnimation_Completed(object sender, EventArgs e)
        {
            // Pins the final animated value as the local value, then removes the animation, as
            // StopFlying does.
            ScrollPosition = ScrollPosition;
            flyingClock = null;
            isFlying = false;
            this.BeginAnimation(TunnelPanel3D.ScrollPositionProperty, null);
        }
            

        /// <summary>
        /// Counts how many times BuildScene actually clears and refills the viewport.
        /// </summary>
        int methodFireCount = 0;
        void moveOneAnimation_CurrentTimeInvalidated(object sender, EventArgs e)
        {
            // StopFlying stops a running flight through this clock.
            flyingClock = sender as AnimationClock;
        }

        public void StopMovingPeice()
        {
            // Ends a move-to-front: scene rebuilds are allowed again, the scroll animation is
            // dropped, and the owner's selection is updated from selectedIndex.
            isMoveingPeiceIntoView = false;
            this.BeginAnimation(TunnelPanel3D.ScrollPositionProperty, null);
            MoveItems_SetItemsOwnerSelectedItem();
        }
        void BeginFlying(bool isForward)
        {
          
             // Flies to one end of the tunnel. The 10-second duration does not depend on the start
             // position, so from halfway the flight still takes 10 seconds divided by FlyingSpeed.
             DoubleAnimation zDA = new DoubleAnimation
            {
                To = isForward ? 1 : 0,
                SpeedRatio=FlyingSpeed,
                Duration = new Duration(new TimeSpan(0,0,10))
            };
            this.BeginAnimation(TunnelPanel3D.ScrollPositionProperty, null);
            zDA.CurrentTimeInvalidated -= new EventHandler(z3DAnimation_CurrentTimeInvalidated);
            zDA.CurrentTimeInvalidated += new EventHandler(z3DAnimation_CurrentTimeInvalidated);
            zDA.Completed -= new EventHandler(z3DAnimation_Completed);
            zDA.Completed += new EventHandler(z3DAnimation_Completed);
            
            isFlying = true;
            this.BeginAnimation(TunnelPanel3D.ScrollPositionProperty, zDA);

          
        }

        void z3DAnimation_Completed(object sender, EventArgs e)
        {
            // Set scrollposition property without animation to avoid an error when the user next scrolls
            flyingClock = null;
            ScrollPosition = ScrollPosition;
            isFlying = false;
            this.BeginAnimation(TunnelPanel3D.ScrollPositionProperty , null);
        }

        void z3DAnimation_CurrentTimeInvalidated(object sender, EventArgs e)
        {

            // Keeps the clock for StopFlying and applies the current FlyingSpeed on every tick.
            flyingClock = sender as AnimationClock;
            flyingClock.Controller.SpeedRatio = FlyingSpeed;
            System.Diagnostics.Debug.WriteLine("Animation Step: " + flyingClock.CurrentProgress.ToString());
        }


        #endregion
        #region Rendering
        
       
        private void SetCameraZStartStopValues()
        {
            // The camera starts PeicesPerSide-1 in front of Z 0 and ends 2 units further back for
            // each full set, using integer division. For example, with PeicesPerSide 3 and 27
            // children, the start is 2 and the end is 2 - 3*2 = -4, so ScrollPosition 0.5 puts the
            // camera at -1.
            zCameraStart = PeicesPerSide - 1;
            zCameraEnd = zCameraStart - ((Children.Count / (PeicesPerSide*3)))  * 2;
           zCameraCurrent = zCameraStart + (zCameraEnd - zCameraStart) * ScrollPosition;
        }

        public void SelectItem(int index)
        {
            // -1 only clears the selection; it arrives here when a hit-tested model is not found
            // in _models.
            if (index == -1)
            {
                selectedIndex = -1;
            }
            else
            {
                Viewport2DVisual3D nextModel = _models[index];

                // Scroll target is the start of the clicked piece's ring, the same value
                // SetScrollPositionToItem computes. It becomes a one-second key frame on
                // ScrollPosition.
                int visibleDepthInSets = (int)Math.Floor(Children.Count / (PeicesPerSide*3d));
                int clickedElement2DSetIndex = (int)Math.Floor((double)(_models.IndexOf(nextModel) / (PeicesPerSide*3)));

                double scrollToValue = (1 / (double)(visibleDepthInSets));
                double calculatedValue = double.IsInfinity(scrollToValue) ? 0 : clickedElement2DSetIndex * scrollToValue; 

                DoubleAnimationUsingKeyFrames clickedEleAnimation = new DoubleAnimationUsingKeyFrames();
                clickedEleAnimation.KeyFrames.Add(new SplineDoubleKeyFrame(calculatedValue, new TimeSpan(0, 0, 1)));
                clickedEleAnimation.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath(TunnelPanel3D.ScrollPositionProperty));
                clickedEleAnimation.SetValue(Storyboard.TargetProperty, this);

                // A piece outside the models now in the viewport cannot be animated in place, so
                // the camera only scrolls to its ring and the selection toggles.
                if (index>=ViewingRangeStopIndex || index<ViewRangeStartIndex)
                {
                    this.BeginAnimation(TunnelPanel3D.ScrollPositionProperty, clickedEleAnimation);
                    selectedIndex = (selectedIndex == index) ? -1 : index;
                    
                }
                else
                {
                    // Any selected piece is first sent back to its wall. When it is the piece that
                    // was clicked, ClearItem's completion handler deselects it and rebuilds, so
                    // nothing else happens here.
                    if ((selectedIndex>=0) || (selectedIndex == index))
                    {
                        ClearItem((selectedIndex == index), selectedIndex);
                        if (selectedIndex == index)
                        {
                            
                            return;
                        }
                    }
                    // The move-to-front storyboard comes from the library's Generic.xaml and is
                    // cloned, so each selection gets its own timelines and targets.
                    Storyboard moveToFrontStoryboard = (Storyboard)new ResourceDictionary { Source = new Uri("pack://application:,,,/Visual3DControls;component/Themes/Generic.xaml") }["MovePeiceStoryboard"];
                    Storyboard sbClone = moveToFrontStoryboard.Clone();
                    

                    // target the selected item to move into view
                    Transform3DGroup t3DGrp = nextModel.Transform as Transform3DGroup;
                    {
                        if (selectedIndex != index && t3DGrp != null)
                        {
                            // Stops any earlier animations, such as those from ClearItem, on the
                            // piece's translation and rotation, so they do not hold stale values
                            // while the storyboard moves it.
                            t3DGrp.Children[0].BeginAnimation(TranslateTransform3D.OffsetXProperty, null);
                            t3DGrp.Children[0].BeginAnimation(TranslateTransform3D.OffsetYProperty, null);
                            t3DGrp.Children[0].BeginAnimation(TranslateTransform3D.OffsetZProperty, null);

                            t3DGrp.Children[1].BeginAnimation(RotateTransform3D.RotationProperty, null);
                            t3DGrp.Children[1].BeginAnimation(RotateTransform3D.CenterXProperty, null);
                            t3DGrp.Children[1].BeginAnimation(RotateTransform3D.CenterYProperty, null);

                            sbClone.Children[0].SetValue(Storyboard.TargetProperty, nextModel);
                            sbClone.Children[1].SetValue(Storyboard.TargetProperty, nextModel);
                            sbClone.Children[2].SetValue(Storyboard.TargetProperty, nextModel);
                            (sbClone.Children[2] as DoubleAnimationUsingKeyFrames).KeyFrames[0].Value = ((t3DGrp.Children[0] as TranslateTransform3D).OffsetZ + PeicesPerSide - 1);
                            sbClone.Children[3].SetValue(Storyboard.TargetProperty, nextModel);
                            sbClone.Children[4].SetValue(Storyboard.TargetProperty, nextModel);
                            sbClone.Children[5].SetValue(Storyboard.TargetProperty, nextModel);
                            // The scroll animation runs in the same storyboard, so the camera and
                            // the piece move together, and isMoveingPeiceIntoView holds off
                            // rebuilds until the storyboard completes.
                            sbClone.Children.Add(clickedEleAnimation);
                            isMoveingPeiceIntoView = true;
                             needsUpdate = true;
                            sbClone.Completed -= new EventHandler(sbSelectItem_Completed);
                            sbClone.Completed += new EventHandler(sbSelectItem_Completed);
                           
                            // Started as controllable on this panel.
                            sbClone.Begin(this, true);
                        }
                        // Clicking the selected piece again would toggle to -1, but that case
                        // returns earlier; here it becomes the new index, which is then pushed to
                        // the owner.
                        selectedIndex = (selectedIndex == index) ? -1 : index;
                        MoveItems_SetItemsOwnerSelectedItem();
                    }
                    
                }
            }
        }

        void sbSelectItem_Completed(object sender, EventArgs e)
        {
            isMoveingPeiceIntoView = false;
            // Pins the final scroll value and removes the animation, so later scrolling starts
            // from where the move ended.
            ScrollPosition = ScrollPosition;
            BeginAnimation(TunnelPanel3D.ScrollPositionProperty, null);

        }



        private void ClearItem(bool isSelected,int indexToClear)
        {
            // Reverses the move-to-front over 500 ms: the translation goes from the center (0, 0,
            // wall Z + PeicesPerSide-1) back to the wall position, and the rotation from 0 degrees
            // about Y back to the wall's rotation with its center.
            Vector3D peiceLocation;
            RotateTransform3D rot3d;
            CalculatePeiceLocation(indexToClear,out peiceLocation ,out rot3d);
            
            Transform3DGroup tranG = _models[indexToClear].Transform as Transform3DGroup;

            // Models that ConfigureModel has not yet given a Transform3DGroup are left alone.
            if (tranG != null)
            {
                DoubleAnimation xDA = new DoubleAnimation();
                xDA.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 500));
                xDA.From = 0;
                xDA.To = peiceLocation.X;
                DoubleAnimation yDA = new DoubleAnimation();
                yDA.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 500));
                yDA.From = 0;
                yDA.To = peiceLocation.Y;
                DoubleAnimation zDA = new DoubleAnimation();
                zDA.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 500));
                zDA.From = peiceLocation.Z+ (PeicesPerSide-1);
                zDA.To = peiceLocation.Z;
                Rotation3DAnimation rDA = new Rotation3DAnimation();
                rDA.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 500));
                rDA.From = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
                rDA.To = rot3d.Rotation;
                rDA.BeginTime = new TimeSpan(0, 0, 0);
                DoubleAnimation rxDA = new DoubleAnimation();
                rxDA.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 500));
                rxDA.From = 0;
                rxDA.To = peiceLocation.X;
                DoubleAnimation ryDA = new DoubleAnimation();
                ryDA.Duration = new Duration(new TimeSpan(0, 0, 0, 0, 500));
                ryDA.From = 0;
                ryDA.To = peiceLocation.Y;
                // When the cleared piece is the clicked one, the finished animations are removed
                // and the piece is deselected here and in the owner. The forced rebuild then gives
                // it the normal wall transform from ConfigureModel.
                ryDA.Completed += new EventHandler(delegate(object sender, EventArgs e)
                    {
                        if (isSelected)
                        {
                            // removed tranG animations to allow move to front 
                            tranG.Children[0].BeginAnimation(TranslateTransform3D.OffsetXProperty, null);
                            tranG.Children[0].BeginAnimation(TranslateTransform3D.OffsetYProperty, null);
                            tranG.Children[0].BeginAnimation(TranslateTransform3D.OffsetZProperty, null);

                            tranG.Children[1].BeginAnimation(RotateTransform3D.RotationProperty, null);
                            tranG.Children[1].BeginAnimation(RotateTransform3D.CenterXProperty, null);
                            tranG.Children[1].BeginAnimation(RotateTransform3D.CenterYProperty, null);



                            needsUpdate = true;
                            selectedIndex = -1;
                            if (_itemsOwner != null)
                            {
                                _itemsOwner.SelectedIndex = -1;
                            }

                            BuildScene();
                        }

                        
                    });

                // Position
                tranG.Children[0].BeginAnimation(TranslateTransform3D.OffsetXProperty, xDA);
                tranG.Children[0].BeginAnimation(TranslateTransform3D.OffsetYProperty, yDA);
                tranG.Children[0].BeginAnimation(TranslateTransform3D.OffsetZProperty, zDA);

                // Rotation
                tranG.Children[1].BeginAnimation(RotateTransform3D.RotationProperty, rDA);
                tranG.Children[1].BeginAnimation(RotateTransform3D.CenterXProperty, rxDA);
                tranG.Children[1].BeginAnimation(RotateTransform3D.CenterYProperty, ryDA);
             }

        }

        #endregion
          
         #region HitTesting
        void TunnelPanel3D_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A click first ends any flight, pinning the scroll position, before hit testing at
            // the mouse point.
            StopFlying();
            
                Point mousePosition = e.GetPosition(_viewport);
                VisualTreeHelper.HitTest(_viewport, null,new HitTestResultCallback(HitTestDown), new PointHitTestParameters(mousePosition));
            
        }

        private HitTestResultBehavior HitTestDown(HitTestResult result)
        {

            // Skips results that are not 3D mesh hits or whose visual is not a quad. The first
            // quad found is selected and the test stops, so only one piece reacts to a click.
            RayMeshGeometry3DHitTestResult rayResult = result as RayMeshGeometry3DHitTestResult;
            if (rayResult == null)
                return HitTestResultBehavior.Continue;
            Viewport2DVisual3D model = rayResult.VisualHit as Viewport2DVisual3D;
            if (model == null)
                return HitTestResultBehavior.Continue;
            SelectItem(_models.IndexOf(model));
            
            return HitTestResultBehavior.Stop;
        }
        #endregion Hit Testing

        #region Logic
        public void BuildScene(Viewport2DVisual3D frontModel)
        {
            // The previous range is kept so that only a change of window, or needsUpdate, clears
            // and refills the viewport.
            int previousViewRangeStartIndex= ViewRangeStartIndex;
            int previousViewingRangeStopIndex= ViewingRangeStopIndex;
            SetViewRangeStartStopIndex();

            // Start is clamped at 0, and a stop past the last model is clamped to the model count,
            // so GetRange stays inside _models.
            ViewRangeStartIndex = (ViewRangeStartIndex < 0) ? 0 : ViewRangeStartIndex;
            ViewingRangeStopIndex = (ViewingRangeStopIndex > (_models.Count - 1)) ? _models.Count : ViewingRangeStopIndex;

          if (!isMoveingPeiceIntoView)
          {
              if (previousViewRangeStartIndex != ViewRangeStartIndex || previousViewingRangeStopIndex != ViewingRangeStopIndex || needsUpdate)
              {
                  methodFireCount++;
                  _viewport.RemoveAllModels();

                  int currentIndex = ViewRangeStartIndex;
                  // Models are added in index order with their absolute index, which
                  // ConfigureModel and CalculatePeiceLocation use to place each one.
                  foreach (Viewport2DVisual3D model in _models.GetRange(ViewRangeStartIndex, ViewingRangeStopIndex - ViewRangeStartIndex))
                  {
                      ConfigureModel(model, currentIndex);
                      _viewport.AddToBack(model);
                      currentIndex += 1;

                  }
                  needsUpdate = false;
              }
          }
            
        }
        private void BuildScene()
        {
            // Rebuilds only when the viewport already holds models.
            if (0 < _viewport.ModelCount)
                BuildScene(_viewport.FrontModel);
        }

       

        private void SetViewRangeStartStopIndex()
        {
            // The window starts one set behind the camera's current set and runs VirtualizingDepth
            // sets past it. For example, with 27 children, PeicesPerSide 3 and ScrollPosition 0.5,
            // the current set is floor(1.5) = 1, so the start is 9 - 9 = 0 and the stop is 0 + 45
            // + 9 = 54, which BuildScene then clamps to 27.
            double visibleDepth = Children.Count / (PeicesPerSide * 3d);
            ViewRangeStartIndex = (int)(Math.Floor(visibleDepth * ScrollPosition) * (PeicesPerSide*3) - (PeicesPerSide) *3) ;
            ViewingRangeStopIndex = (int)(ViewRangeStartIndex + (VirtualizingDepth * (PeicesPerSide*3)) + (PeicesPerSide * 3));
        }

        Viewport2DVisual3D GetNextModel(Viewport2DVisual3D current)
        {
            // Cyclic neighbor: after the last model comes the first; the model must be in _models
            // or an ArgumentException is thrown.
            if (!_models.Contains(current))
                throw new ArgumentException("current");
            int index = _models.IndexOf(current) + 1;
            if (index == _models.Count)
                index = 0;
            return _models[index];
        }
        Viewport2DVisual3D GetPreviousModel(Viewport2DVisual3D current)
        {
            if (!_models.Contains(current))
                throw new ArgumentException("current");
            // Cyclic neighbor: before the first model comes the last.
            int index = _models.IndexOf(current) - 1;
            if (index == -1)
                index = _models.Count - 1;
            return _models[index];
        }
        private void ConfigureModel(Viewport2DVisual3D model, int index)
        {
            Transform3DGroup tg3D;
            // The selected index gets the centered, unrotated transform; every other piece gets
            // its wall position and rotation. Each call builds a new Transform3DGroup, which
            // replaces any transform that was being animated.
            if (index == selectedIndex) 
            {
                tg3D = GetSelectedModelTransform(index);
                model.Transform = tg3D;
            }
            else{
                tg3D = GetModelTransforms(index);
                model.Transform = tg3D;
            }

            UIElement element = model.Visual as UIElement;
            // Removes any opacity animation so the value set here takes effect; GetElementOpacity
            // returns 1 for every index.
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = GetElementOpacity(index);
        }

        public double GetElementOpacity(int index)
        {
            return 1;
        }
        bool IsVirtualizing { get { return true; } }
        public int GetVisibleIndexFromChildIndex(int childIndex)
        {
            // Rejects indices outside Children, then looks up the element's model and asks the
            // viewport for that model's position among its visuals.
            if (childIndex < 0 || Children.Count <= childIndex)
                throw new IndexOutOfRangeException("childIndex is invalid");
            UIElement childElement = Children[childIndex];
            if (childElement == null)
                throw new InvalidOperationException("Cannot get visible index of null/missing element.");
            Viewport2DVisual3D targetModel = _elementTo3DModelMap[childElement];
            return _viewport.GetVisualIndex(targetModel);
        }

        private Transform3DGroup GetModelTransforms(int index)
        {
            Transform3DGroup tg3D = new Transform3DGroup();
            RotateTransform3D rt3D;
            // Clears any animations on the new translation, then copies in the wall position from
            // CalculatePeiceLocation; the rotation it returns is added second, so it acts after
            // the translation.
            TranslateTransform3D tt3D = new TranslateTransform3D();
            tt3D.BeginAnimation(TranslateTransform3D.OffsetXProperty, null);
            tt3D.BeginAnimation(TranslateTransform3D.OffsetYProperty, null);
            tt3D.BeginAnimation(TranslateTransform3D.OffsetZProperty, null);
            Vector3D peiceLocation;
            CalculatePeiceLocation(index,out peiceLocation,out rt3D);
            tt3D.OffsetX = peiceLocation.X;
            tt3D.OffsetY = peiceLocation.Y;
            tt3D.OffsetZ = peiceLocation.Z;
            
            tg3D.Children.Add(tt3D);
            tg3D.Children.Add(rt3D);

            return tg3D;
        }
        private Transform3DGroup GetSelectedModelTransform(int index)
        {
            Transform3DGroup tg3D = new Transform3DGroup();
            RotateTransform3D rt3D;
            TranslateTransform3D tt3D = new TranslateTransform3D();
            Vector3D peiceLocation;
            // X and Y offsets stay 0, so the piece is centered in the tunnel. It is pulled
            // PeicesPerSide-1 toward the camera and its angle is set to 0, so it faces the camera;
            // the rotation center from CalculatePeiceLocation is kept but has no effect at 0
            // degrees.
            CalculatePeiceLocation(index, out peiceLocation, out rt3D);
            tt3D.OffsetZ = peiceLocation.Z + (PeicesPerSide-1);
            rt3D.Rotation = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
            tg3D.Children.Add(tt3D);
            tg3D.Children.Add(rt3D);
            return tg3D;
        }
        private void CalculatePeiceLocation(int index,out Vector3D peiceLocation,out RotateTransform3D pieceRotation)
        {
            peiceLocation = new Vector3D();
            pieceRotation = new RotateTransform3D();
            double revolutionSize = PeicesPerSide * 2;
            // Turns an absolute index into a 1-based position within its ring (convertedIndex) and
            // a 1-based ring number (modInt). With PeicesPerSide 3, index 4 gives modInt 1 and
            // position 5, and index 9 gives modInt 2 and position 1. Ring k sits at Z -2k.
            double mod = (index + 1) / (double)(PeicesPerSide*3);
            int modInt = (int)Math.Ceiling(mod);
            double convertedIndex = (PeicesPerSide*3) - ((modInt * (PeicesPerSide*3)) - (index + 1));

            
            // Left wall at X = -PeicesPerSide, rising in steps of 2, turned 90 degrees about Y
            // around its own center. With PeicesPerSide 3, positions 1, 2 and 3 get Y values -2, 0
            // and 2.
            if (convertedIndex <= PeicesPerSide)
            {
                peiceLocation.X = -(revolutionSize / 2);
                peiceLocation.Y = -(revolutionSize / 2) + ((convertedIndex) * 2) - 1;
                peiceLocation.Z = -modInt * 2;
                pieceRotation.Rotation = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 90);
                pieceRotation.CenterX = peiceLocation.X;
                pieceRotation.CenterY = peiceLocation.Y;
                pieceRotation.CenterZ = peiceLocation.Z;
            }
            // Ceiling at Y = PeicesPerSide, running left to right, turned 90 degrees about X. With
            // PeicesPerSide 3, positions 4, 5 and 6 get X values -2, 0 and 2.
            if (convertedIndex > PeicesPerSide && convertedIndex <= (2 * PeicesPerSide))
            {
                peiceLocation.X = (-(revolutionSize / 2) + (((convertedIndex) - PeicesPerSide) * 2) - 1);
                peiceLocation.Y = (revolutionSize / 2);
                peiceLocation.Z = -modInt * 2;
                pieceRotation.Rotation = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 90);
                pieceRotation.CenterX = peiceLocation.X;
                pieceRotation.CenterY = peiceLocation.Y;
                pieceRotation.CenterZ = peiceLocation.Z;
            }
            // Right wall at X = PeicesPerSide, running downward, turned -90 degrees about Y. With
            // PeicesPerSide 3, positions 7, 8 and 9 get Y values 2, 0 and -2, which closes the
            // ring back toward the left wall's start.
            if (convertedIndex > (2 * PeicesPerSide) && convertedIndex <= (3 * PeicesPerSide))
            {
                peiceLocation.X = ((revolutionSize / 2));
                peiceLocation.Y = (revolutionSize / 2) - (((convertedIndex) - (PeicesPerSide * 2)) * 2) + 1;
                peiceLocation.Z = -modInt * 2;
                pieceRotation.Rotation = new AxisAngleRotation3D(new Vector3D(0, 1, 0), -90);
                pieceRotation.CenterX = peiceLocation.X;
                pieceRotation.CenterY = peiceLocation.Y;
                pieceRotation.CenterZ = peiceLocation.Z;
            }
        }





        #endregion
    }
}
