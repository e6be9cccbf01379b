using System;
using System.Runtime.Serialization;

namespace GarvaNia.EnterpriseLibrary.Memory
{
    /// <summary>
    /// A strongly typed weak reference to a managed object.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [Serializable()]
    public class WeakReference<T> : WeakReference where T : class
    {
        /// <summary>
        /// Initializes a new instance of the WeakReference class, referencing the specified object.
        /// </summary>
        /// <param name="target">The object to track or null.</param>
        public WeakReference(T target)
            : base(target)
        {
        }

        /// <summary>
        /// Initializes a new instance of the WeakReference class, referencing the specified object and using the specified resurrection tracking.
        /// </summary>
        /// <param name="target">An object to track.</param>
        /// <param name="trackResurrection">Indicates when to stop tracking the object. If true, the object is tracked after finalization; if false, the object is only tracked until finalization.</param>
        public WeakReference(T target, bool trackResurrection)
            : base(target, trackResurrection)
        {
        }

        /// <summary>
        /// Initializes a new instance of the WeakReference class, using deserialized data.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected WeakReference(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Gets or sets the Object (the target) referenced by the current WeakReference object.
        /// </summary>
        public new T Target
        {
            // The cast returns null when the target has been collected or was never set. It throws
            // InvalidCastException if a target of a different type was assigned through the base
            // WeakReference.
            get { return (T) base.Target; }
            // The assigned value is held weakly, like the constructor argument, so it can still be
            // collected.
            set { base.Target = value; }
        }

        /// <summary>
        /// Creates a new strongly typed weak reference to a managed object.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static implicit operator WeakReference<T>(T value)
        {
            // A null value gives a reference whose Target is null. Nothing keeps the value alive
            // once the caller drops it.
            return new WeakReference<T>(value);
        }

        /// <summary>
        /// Gets the strongly typed target of a weak reference if it is still alive. Useful for recovery scenarios.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static explicit operator T(WeakReference<T> value)
        {
            // Both a null reference and a collected target give null, so callers must check the
            // result before using it.
            return value != null ? value.Target : default(T);
        }
    }
}
