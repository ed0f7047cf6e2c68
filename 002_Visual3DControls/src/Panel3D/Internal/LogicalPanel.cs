using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Visual3DControls.Panel3D.Internal
{
    /// <summary>
    /// A panel whose children are only logical: each child is handed on to be drawn elsewhere
    /// (TunnelPanel3D puts it on a 3D tile), so it must never stay a visual child of the panel.
    /// The panel's visual children are only what it adds itself with AddVisualChild.
    /// </summary>
    public abstract class LogicalPanel : Panel
    {
        #region Fields
        private readonly List<Visual> _visualChildren = new List<Visual>();
        #endregion

        #region Constructors
        protected LogicalPanel()
        {
            this.Loaded += new RoutedEventHandler(ConnectChildren);
        }
        #endregion

        #region Children
        /// <summary>
        /// Called for every child that is added to or removed from Children, whether by a caller
        /// or by an ItemsControl's generator.
        /// </summary>
        protected abstract void OnLogicalChildrenChanged(UIElement elementAdded, UIElement elementRemoved);

        void ConnectChildren(object sender, RoutedEventArgs e)
        {
            // An items host connects to its generator, and so gets its children, only on the
            // first read of InternalChildren, and the derived panel never reads it while it
            // measures.
            _ = InternalChildren;
        }

        protected override UIElementCollection CreateUIElementCollection(FrameworkElement logicalParent)
        {
            ChildrenHost host = new ChildrenHost();
            host.Collection = new LogicalChildCollection(this, host, logicalParent);
            return host.Collection;
        }
        #endregion

        #region Visual Children
        protected override int VisualChildrenCount
        {
            get { return _visualChildren.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return _visualChildren[index];
        }

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            // Only what the panel adds itself reaches here: the children collection has its own
            // visual parent, the ChildrenHost.
            if (visualAdded != null)
                _visualChildren.Add((Visual)visualAdded);
            if (visualRemoved != null)
                _visualChildren.Remove((Visual)visualRemoved);
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
        }
        #endregion

        #region Nested Types
        /// <summary>
        /// The hidden visual parent of the children collection. It is never part of the visual
        /// tree.
        /// </summary>
        private sealed class ChildrenHost : UIElement
        {
            public LogicalChildCollection Collection;

            protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
            {
                Collection.OnHostChildrenChanged(visualAdded as UIElement, visualRemoved as UIElement);
            }
        }

        /// <summary>
        /// Keeps the real children in its own list, in order, while its base collection holds a
        /// placeholder at the same index for each of them. The generator fills and empties the
        /// base through internal calls that cannot be overridden, so every change is seen where
        /// the base adds or removes a visual child of the ChildrenHost.
        /// </summary>
        private sealed class LogicalChildCollection : UIElementCollection
        {
            private readonly LogicalPanel _panel;
            private readonly List<UIElement> _elements = new List<UIElement>();
            private readonly Dictionary<UIElement, UIElement> _placeholderElements = new Dictionary<UIElement, UIElement>();

            public LogicalChildCollection(LogicalPanel panel, ChildrenHost host, FrameworkElement logicalParent)
                : base(host, logicalParent)
            {
                _panel = panel;
            }

            public override int Count
            {
                get { return _elements.Count; }
            }

            public override UIElement this[int index]
            {
                get { return _elements[index]; }
            }

            public override int IndexOf(UIElement element)
            {
                return _elements.IndexOf(element);
            }

            public override void Remove(UIElement element)
            {
                // The base only knows the placeholder, and removing it drops the element.
                int index = IndexOf(element);
                if (index >= 0)
                    RemoveAt(index);
            }

            public override IEnumerator GetEnumerator()
            {
                return _elements.GetEnumerator();
            }

            public void OnHostChildrenChanged(UIElement visualAdded, UIElement visualRemoved)
            {
                UIElement element;
                if (visualRemoved != null && _placeholderElements.TryGetValue(visualRemoved, out element))
                {
                    // A placeholder went, so its element leaves the panel.
                    _placeholderElements.Remove(visualRemoved);
                    _elements.Remove(element);
                    ClearLogicalParent(element);
                    _panel.OnLogicalChildrenChanged(null, element);
                }
                if (visualAdded != null && !_placeholderElements.ContainsKey(visualAdded))
                {
                    // The base has just made the element a visual child of the host. It is swapped
                    // for a placeholder at the same index, so that it is free to be drawn
                    // elsewhere and the base's indices stay those of the elements.
                    int index = base.IndexOf(visualAdded);
                    UIElement placeholder = new UIElement();
                    _placeholderElements.Add(placeholder, visualAdded);
                    base[index] = placeholder;
                    // Setting the base's slot moved the logical parent from the element to the
                    // placeholder, so it is moved back.
                    ClearLogicalParent(placeholder);
                    SetLogicalParent(visualAdded);
                    _elements.Insert(index, visualAdded);
                    _panel.OnLogicalChildrenChanged(visualAdded, null);
                }
            }
        }
        #endregion
    }
}
