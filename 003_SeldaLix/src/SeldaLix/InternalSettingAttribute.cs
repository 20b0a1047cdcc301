/*
 * Defines an attribute with no members, so it can serve only as a marker.
 */
using System;

namespace SeldaLix {
	public class InternalSettingAttribute: Attribute {
	}
}
