// Stand-in for the XNA Framework 3.x content pipeline (Microsoft.Xna.Framework.Content): no content
// files are read; Load hands out stand-in fonts and effects on the service provider's device.
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
	public class ContentManager
	{
		private readonly IServiceProvider serviceProvider;

		public ContentManager(IServiceProvider serviceProvider)
		{
			this.serviceProvider = serviceProvider;
		}

		public string RootDirectory { get; set; }

		public T Load<T>(string assetName)
		{
			if (typeof(T) == typeof(SpriteFont))
				return (T)(object)new SpriteFont();
			if (typeof(T) == typeof(Effect))
			{
				IGraphicsDeviceService service = (IGraphicsDeviceService)serviceProvider.GetService(typeof(IGraphicsDeviceService));
				return (T)(object)new Effect(service.GraphicsDevice);
			}
			throw new NotSupportedException(assetName);
		}
	}
}
