namespace GDBAdapter
{
	using System;

	// Represents a thread in a debugged process.

	[Serializable()]
	public class DebuggedThread : WorkerContainerObject
	{
		internal IntPtr _handle;
		internal int _id;
		internal FrameContext[] _stackFrames; // We only care about the current one, but we keep the entire array so other code blocks can continue to use it.
		internal bool disposed;
		internal DebuggedProcess _process; // the process whose variables its frames hold

		public DebuggedThread()
		{
			_handle = IntPtr.Zero;
			_id = 0;
			_stackFrames = new FrameContext[0];
			disposed = false;
		}

		public void Dispose()
		{
			cleanup();
			GC.SuppressFinalize(this);
		}

		public void Close()
		{
			cleanup();
		}	// Close

		public IntPtr Handle
		{
			get { return _handle; }
		}

		public int Id
		{
			get { return _id; }
		}

		public FrameContext[] StackFrames
		{
			get { return _stackFrames; }
		}

		/// <summary>
		/// Frame 0 is the innermost frame of the last stack listing. With no frames a fresh
		/// FrameContext is returned rather than null, so callers never get null.
		/// </summary>
		public FrameContext Context
		{
			get 
			{ 
				if (_stackFrames.Length > 0)
					return _stackFrames[0];
				Log.GDBTrace.Invoke("Returning NULL context");
				return new FrameContext();
			}
		}

		/// <summary>
		/// Frames from the previous stop have their thread context freed before the array is
		/// replaced, so a FrameContext kept from an earlier stop must not be used after this call.
		/// </summary>
		public void UpdateContext(FrameContext[] stackFrames)
		{
			FrameContext[] oldFrames = _stackFrames;
			foreach (FrameContext context in oldFrames) context.FreeThreadContext();
			_stackFrames = stackFrames;
		}

		internal void cleanup()
		{
			if (!disposed)
			{
				disposed = true;
				return;
			}

		}	// cleanup
	}
}
