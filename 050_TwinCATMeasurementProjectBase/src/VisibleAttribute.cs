/*
 * An attribute holding one read-only visibility flag, set by its constructor argument.
 */
using System;

namespace TwinCAT.Measurement.ProjectBase
{
	public class VisibleAttribute:Attribute
	{
		
		private bool visible=false;
		
		public VisibleAttribute(bool Visible)
		{
			visible=Visible;
		}
		
		public bool Visible {
			get {
				return visible;
			}
		}
		
	}
}
