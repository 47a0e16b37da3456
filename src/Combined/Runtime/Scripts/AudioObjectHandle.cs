/*
 * Small value handle that identifies a registered audio object by an integer id, where -1 marks an
 * invalid handle. Equality and the == and != operators compare only the id.
 */
using System.Runtime.CompilerServices;

namespace Brivatia
{
    public struct AudioObjectHandle
    {
        public const int invalidId = -1;
        public static AudioObjectHandle Invalid => new AudioObjectHandle { id = invalidId };
        public AudioObjectHandle(int id) { this.id = id; }

        // Properties
        public int id { get; private set; }
        public bool isValid => (id != invalidId);

        // Methods
        public void Invalidate() { id = invalidId; }

        // Operators

        #region Equality
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>
        /// Any object that is not a handle, including null, compares unequal.
        /// </summary>
        public override bool Equals(object obj) { return (obj is AudioObjectHandle inst) ? inst.id == id : false; }

        public static bool operator ==(AudioObjectHandle a, AudioObjectHandle b) { return a.Equals(b); }

        public static bool operator !=(AudioObjectHandle a, AudioObjectHandle b) { return !a.Equals(b); }
        #endregion
    }
}
