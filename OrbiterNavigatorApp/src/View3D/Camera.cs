/*
 * Keeps a perspective camera for the 3D view as a position and a look-at point, rebuilding the
 * view and projection matrices whenever either point, the field of view or the aspect ratio
 * changes. A focus target, when set, drags both points along with it on each update, so the camera
 * follows it at a fixed offset. Rotations either orbit the position around the look-at point or
 * turn the look-at point around the camera, and zoom moves the position along the line of sight.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace Orbiter_Navigator.View3D
{
	public class Camera
	{
		protected Vector3 _position;
		protected Vector3 _lookAt;

		protected float _fieldOfView;
		protected float _aspectRatio;

		protected Matrix _viewMatrix;
		protected Matrix _projectionMatrix;

		private IFocusable _focus;

		public Vector3 position
		{
			get
			{
				return _position;
			}
			set
			{
				_position = value;
				recalculateMatrizes();
			}
		}
		public Vector3 lookAt
		{
			get
			{
				return _lookAt;
			}
			set
			{
				_lookAt = value;
				recalculateMatrizes();
			}
		}
		public float fieldOfView
		{
			get
			{
				return _fieldOfView;
			}
			set
			{
				_fieldOfView = value;
				recalculateMatrizes();
			}
		}
		public float aspectRatio
		{
			get
			{
				return _aspectRatio;
			}
			set
			{
				_aspectRatio = value;
				recalculateMatrizes();
			}
		}
		public Matrix viewMatrix
		{
			get
			{
				return _viewMatrix;
			}
		}
		public Matrix projectionMatrix
		{
			get
			{
				return _projectionMatrix;
			}
		}

		public IFocusable focus
		{
			get
			{
				return _focus;
			}
			set
			{
				_focus = value;
				if (_focus != null)
				{
					// Moving both points by the same offset keeps the viewing direction and
					// distance.
					Vector3 deltaLookAt = _focus.position - lookAt;
					lookAt += deltaLookAt;
					position += deltaLookAt;
				}
			}
		}

		protected void recalculateMatrizes()
		{
			float nearPlane, farPlane;
			// Near and far planes switch with the distance to the target: 1e7 to 1e11 under 1e10
			// units, otherwise 1e9 to 1e14, which keeps the far/near ratio bounded for depth
			// precision.
			if ((_lookAt - _position).Length() < 1e10f)
			{
				nearPlane = 1e7f;
				farPlane = 1e11f;
			}
			else
			{
				nearPlane = 1e9f;
				farPlane = 1e14f;
			}
			_projectionMatrix = Matrix.CreatePerspectiveFieldOfView(_fieldOfView, _aspectRatio, nearPlane, farPlane);
			_viewMatrix = Matrix.CreateLookAt(_position, _lookAt, Vector3.Up);
		}

		public Vector3 upVector
		{
			get
			{
				return Vector3.Up;
			}
		}
		public Vector3 forwardVector
		{
			get
			{
				return Vector3.Normalize(lookAt - position);
			}
		}

		public Camera()
		{
			_fieldOfView = MathHelper.ToRadians(45.0f);
			_aspectRatio = 1.3333f;
			_position = new Vector3(0, 1, 1);
			_lookAt = Vector3.Zero;
			recalculateMatrizes();
		}

		public void update()
		{
			if (_focus != null)
			{
				Vector3 deltaLookAt = _focus.position - lookAt;
				lookAt += deltaLookAt;
				position += deltaLookAt;
			}
		}

		public void moveTo(Vector3 newLookAt)
		{

		}

		public void rotateAroundLookAt(float rightAngle, float upAngle)
		{
			// Elevation of the view below the horizon, 0 when level. upAngle is clipped so the
			// elevation stays within ±0.4π, which keeps forward away from Up, where the cross
			// product used as the tilt axis would vanish.
			float upDownAngle = (float)(Math.Acos(Vector3.Dot(forwardVector, Vector3.Up)) - Math.PI / 2.0);
			if (upAngle > 0)
				upAngle = (float)Math.Min(Math.PI * 0.4 - upDownAngle, upAngle);
			else
				upAngle = (float)Math.Max(-Math.PI * 0.4 - upDownAngle, upAngle);
			// XNA multiplies row vectors, so this moves lookAt to the origin, yaws, tilts and
			// moves back, giving a rotation about the look-at point.
			Matrix totalRot = Matrix.CreateTranslation(-_lookAt)
				* Matrix.CreateRotationY(rightAngle)
				* Matrix.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(Vector3.Up, forwardVector)), upAngle)
				* Matrix.CreateTranslation(_lookAt);
			position = Vector3.Transform(position, totalRot);
		}

		public void rotate(float rightAngle, float upAngle)
		{
			// Dropping the focus stops update() from pulling the look-at point back.
			_focus = null;
			Matrix totalRot = Matrix.CreateTranslation(-_position)
				* Matrix.CreateRotationY(rightAngle)
				* Matrix.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(forwardVector, Vector3.Up)), upAngle)
				* Matrix.CreateTranslation(_position);
			lookAt = Vector3.Transform(_lookAt, totalRot);
		}

		public void moveTowardsLookAt(float distanceMultiplier)
		{
			// Capped at 0.9 so the camera never reaches or passes the look-at point. At distance
			// 100, a value of 0.5 moves it 50 closer; negative values move it away.
			if (distanceMultiplier > 0.9)
				distanceMultiplier = 0.9f;
			Vector3 direction = _lookAt - _position;
			float distance = direction.Length();
			direction.Normalize();
			position += direction * (distanceMultiplier * distance);
		}
	}
}
