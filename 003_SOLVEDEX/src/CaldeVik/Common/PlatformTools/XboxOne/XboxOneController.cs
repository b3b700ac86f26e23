/*
 * Empty MonoBehaviour with no fields or behaviour of its own.
 */
using UnityEngine;

namespace CaldeVik.Common.PlatformTools.XboxOne {
	public class XboxOneController : MonoBehaviour {
	}
}
