namespace TelleRo.AmazonExtensions
{
    using System;

    /// <summary>
    /// Defines the <see cref="DisposableObject" />
    /// </summary>
    public abstract class DisposableObject : IDisposable
    {
        /// <summary>
        /// Defines the disposed
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Throw ObjectDisposedException if the object is disposed (Dispose pattern).
        /// </summary>
        /// <exception cref="ObjectDisposedException"></exception>
        protected void ThrowIfDisposed()
        {
            // Derived members call this first, so any use after Dispose fails and names the
            // runtime type.
            if (this.disposed)
            {
                throw new ObjectDisposedException(this.GetType().Name);
            }
        }

        /// <summary>
        /// The Dispose
        /// </summary>
        /// <param name="disposing">The disposing<see cref="bool"/></param>
        protected virtual void Dispose(bool disposing)
        {
            // Don't do any disposing here. It is not necessary for a short lived
            // object like this, but the method is required.
            this.disposed = true;
        }

        /// <summary>
        /// The Dispose
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing. SuppressFinalize stops the finalizer from running
            // Dispose(false) later.
            if (!this.disposed)
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
                this.disposed = true;
            }
        }

        /// <summary>
        /// The Finalize
        /// </summary>
        ~DisposableObject()
        {
            // This only runs when Dispose was never called. Because disposing is false here,
            // overrides must not touch other managed objects.
            if (!this.disposed)
            {
                this.Dispose(false);
                this.disposed = true;
            }
        }
    }
}
