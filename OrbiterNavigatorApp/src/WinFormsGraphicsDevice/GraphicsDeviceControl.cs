using System;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Graphics;

namespace WinFormsGraphicsDevice {

    /// <summary>
    /// A Control that draws with the shared GraphicsDevice; derived classes load their content in
    /// Initialize and render in Draw.
    /// </summary>
    public abstract class GraphicsDeviceControl : Control {

        GraphicsDeviceService graphicsDeviceService;
        ServiceContainer services = new ServiceContainer();

        public GraphicsDevice GraphicsDevice {
            get { return graphicsDeviceService.GraphicsDevice; }
        }

        public ServiceContainer Services {
            get { return services; }
        }

        /// <summary>
        /// Takes the shared device once the handle exists; the designer gets none.
        /// </summary>
        protected override void OnCreateControl() {
            if (!DesignMode) {
                graphicsDeviceService = GraphicsDeviceService.Instance;
                services.AddService<IGraphicsDeviceService>(graphicsDeviceService);
                Initialize();
            }
            base.OnCreateControl();
        }

        protected override void OnPaint(PaintEventArgs e) {
            if (graphicsDeviceService == null) {
                base.OnPaint(e);
                return;
            }
            Viewport viewport = new Viewport();
            viewport.Width = ClientSize.Width;
            viewport.Height = ClientSize.Height;
            viewport.MaxDepth = 1;
            GraphicsDevice.Viewport = viewport;
            Draw();
            GraphicsDevice.Present();
        }

        protected abstract void Initialize();

        protected abstract void Draw();
    }
}
