/*
 * Property attribute carrying one flag, true by default, for inspector drawers.
 */
using UnityEngine;

namespace Brivatia
{
    public class AudioListenerSelectionAttribute : PropertyAttribute
    {
        public bool leaveDefaultAsNull = true;
    }
}
