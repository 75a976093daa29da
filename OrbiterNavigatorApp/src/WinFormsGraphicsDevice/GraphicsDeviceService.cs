/*
 * Hands out one GraphicsDeviceService, created on the first read of Instance, whose GraphicsDevice
 * is made once by the field initializer and returned unchanged from then on.
 */
using Microsoft.Xna.Framework.Graphics;

namespace WinFormsGraphicsDevice {

    /// <summary>
    /// Owns the one GraphicsDevice that every GraphicsDeviceControl of the process shares.
    /// </summary>
    public class GraphicsDeviceService : IGraphicsDeviceService {

        static GraphicsDeviceService instance;

        GraphicsDevice graphicsDevice = new GraphicsDevice();

        /// <summary>
        /// Private, so Instance is the only way to get an object.
        /// </summary>
        GraphicsDeviceService() {
        }

        public static GraphicsDeviceService Instance {
            get {
                if (instance == null) {
                    instance = new GraphicsDeviceService();
                }
                return instance;
            }
        }

        public GraphicsDevice GraphicsDevice {
            get { return graphicsDevice; }
        }
    }
}
