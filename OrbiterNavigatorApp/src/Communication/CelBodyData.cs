using System;
using System.Collections.Generic;

namespace Orbiter_Navigator.Communication
{
	/// <summary>
	/// Node of the celestial body tree; parent links form cycles with children, so they are cleared
	/// before serializing and rebuilt afterwards.
	/// </summary>
	public class CelBodyData
	{
		public Int32 id;
		public String name;
		public Double mass;
		public Double radius;
		public Double soi;
		public Model.KeplerOrbit orbit;
		public Double orbitEpoch;
		public CelBodyData parent;

		public List<CelBodyData> children;

		public CelBodyData()
		{
		}

		/// <summary>
		/// Erase references to parents to allow serialization
		/// </summary>
		public void prepareForSerializationRecursive()
		{
			this.parent = null;
			// children must not be null, even on leaf bodies.
			foreach (CelBodyData child in this.children)
				child.prepareForSerializationRecursive();
		}

		/// <summary>
		/// Reconstruct the parent references after deserialization
		/// </summary>
		public void postDeserializationRecursive()
		{
			// Only child-to-parent links are restored; the root's parent stays null.
			foreach (CelBodyData child in this.children)
			{
				child.parent = this;
				child.postDeserializationRecursive();
			}
		}
	}
}
