/*
 * Base for every operation. It defines synchronous Execute, the Begin/End asynchronous pair and
 * Cancel, and it adds cloning and lookup of operations by type. The base lookups look only at this
 * instance; subclasses that wrap other operations override them to include those. Dispose only
 * sets a flag, which ValidateNotDisposed turns into ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using GarvaNia.EnterpriseLibrary.Properties;

namespace GarvaNia.EnterpriseLibrary.Operations
{
    public abstract class Operation : IDisposable, ICloneable
    {
        private bool _isDisposed;

        public abstract void Execute();

        public abstract IAsyncResult BeginExecute(AsyncCallback callback, object state);

        public abstract void EndExecute(IAsyncResult asyncResult);

        public abstract void Cancel(IAsyncResult asyncResult);

        protected Operation()
        {
        }

        protected bool IsDisposed
        {
            get { return _isDisposed; }
        }

        /// <summary>
        /// By default a live operation refuses to be cloned, and a disposed one reports disposal
        /// instead. Subclasses override this to copy themselves.
        /// </summary>
        public virtual Operation Clone()
        {
            ValidateNotDisposed();

            throw new NotSupportedException(Resources.UnsupportedClone);
        }

        public virtual T FindOperation<T>() where T : Operation
        {
            ValidateNotDisposed();

            return this as T;
        }

        /// <summary>
        /// Never returns null. The result is a one-element array when this instance is a T, and an
        /// empty array otherwise.
        /// </summary>
        public virtual IList<T> FindAllOperations<T>() where T : Operation
        {
            ValidateNotDisposed();

            var operation = this as T;
            if (operation != null)
            {
                return new[] {operation};
            }

            return new T[0];
        }

        #region Implementation of IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Implementation of ICloneable

        /// <summary>
        /// The ICloneable call is routed to the virtual Clone, so subclass overrides apply here
        /// too.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone();
        }

        #endregion

        /// <summary>
        /// Overrides release their own resources and then call this from a finally block, so the
        /// flag is set even if their cleanup throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _isDisposed = true;
        }

        protected void ValidateNotDisposed()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
