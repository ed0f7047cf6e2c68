using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace Visual3DControls.Panel3D.Internal
{
    /// <summary>
    /// A Viewport3D whose first child is its light and whose other children are the tile models,
    /// nearest first.
    /// </summary>
    public class Viewport3DEx : Viewport3D
    {
        #region Models
        /// <summary>
        /// The number of models shown, the light excluded.
        /// </summary>
        public int ModelCount
        {
            get { return Children.Count - 1; }
        }

        /// <summary>
        /// The first model shown, or null when there is none.
        /// </summary>
        public Viewport2DVisual3D FrontModel
        {
            get { return (ModelCount > 0) ? (Viewport2DVisual3D)Children[1] : null; }
        }

        public void AddToBack(Viewport2DVisual3D model)
        {
            Children.Add(model);
        }

        /// <summary>
        /// Removes every model and keeps the light.
        /// </summary>
        public void RemoveAllModels()
        {
            while (ModelCount > 0)
                Children.RemoveAt(Children.Count - 1);
        }

        /// <summary>
        /// The model's position among the models shown, or -1 when it isn't shown.
        /// </summary>
        public int GetVisualIndex(Viewport2DVisual3D model)
        {
            int index = Children.IndexOf(model);
            return (index > 0) ? index - 1 : -1;
        }
        #endregion
    }
}
