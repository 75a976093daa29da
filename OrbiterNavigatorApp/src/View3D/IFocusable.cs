/*
 * Contract for scene objects that the camera can focus on and rays can pick.
 */
using Microsoft.Xna.Framework;

namespace Orbiter_Navigator.View3D
{
    public interface IFocusable
    {
        Vector3 position { get; }
        IFocusable Intersects(Ray ray);
        string name { get; }
    }
}
