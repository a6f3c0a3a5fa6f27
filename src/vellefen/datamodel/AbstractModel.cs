using System;

namespace vellefen.datamodel
{
	// Modell-gemeinsame Events, um per Binding optional syncen zu können 
	public abstract class AbstractModel : IDisposable
	{
		internal AbstractModel()
		{
		}

		public event SyncChangedHandler? Synced;

		public event ModifiedHandler? Modified;

		public event SaveHandler? RequestSave;

		/// <summary>Zeitpunkt der letzten Änderung (gesetzt in <see cref="Save"/> und <see cref="FireModified"/>).</summary>
		public DateTime LastModified { get; protected set; }

		/// <summary>
		/// The timestamp is set before raising RequestSave, so handlers already see the new
		/// LastModified. With no subscribers, only the timestamp changes.
		/// </summary>
		public virtual void Save()
		{
			LastModified = DateTime.Now;
			RequestSave?.Invoke(this);
		}

		/// <summary>
		/// Updates LastModified before raising Modified, so listeners read the current time.
		/// </summary>
		public virtual void FireModified()
		{
			LastModified = DateTime.Now;
			Modified?.Invoke(this);
		}

		public virtual void FireSynced()
		{
			Synced?.Invoke();
		}

		public delegate void SyncChangedHandler();

		public delegate void ModifiedHandler(object sender);

		public delegate void SaveHandler(object sender);

		public void Dispose()
		{
		}
	}
}
