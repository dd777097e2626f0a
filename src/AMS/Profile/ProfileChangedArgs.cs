using System;

namespace AMS.Profile
{
	/// <summary>
	/// Additional arguements for the ProfileChanging and ProfileChanged events.
	/// </summary>
	public class ProfileChangedArgs : EventArgs
	{
		/// <summary>
		/// All fields are readonly, so these values are fixed at construction and every handler
		/// sees the same change.
		/// </summary>
		private readonly ProfileChangeType	m_changeType;
		private readonly string				m_section;
		private readonly string				m_entry;
		private readonly object				m_value;

		/// <summary>
		/// Initialises a new instance of the ProfileChangedArgs class.
		/// </summary>
		/// <param name="changeType">The type of change that will occur to, or has occured to, the profile.</param>
		/// <param name="section">The section in the profile file that will, or has, changed.</param>
		/// <param name="entry">The entry in the profile file that will, or has, changed.</param>
		/// <param name="value">The value that will, or has, been assigned to the section/entry in the profile file.</param>
		public ProfileChangedArgs(ProfileChangeType changeType, string section, string entry, object value)
		{
			// Arguments are stored as given without checks; section, entry and value may be null.
			m_changeType = changeType;
			m_section = section;
			m_entry = entry;
			m_value = value;
		}

		/// <summary>
		/// Gets the type of change to the profile file.
		/// </summary>
		public ProfileChangeType ChangeType
		{
			get { return m_changeType; }
		}

		/// <summary>
		/// Gets the section in the profile file that has changed, or is about to change.
		/// </summary>
		public string Section
		{
			get { return m_section; }
		}

		/// <summary>
		/// Gets the entry in the profile file that has changed, or is about to change.
		/// </summary>
		public string Entry
		{
			get { return m_entry; }
		}

		/// <summary>
		/// Gets the value that is to be assigned to the section/entry in the profile file.
		/// </summary>
		public object Value
		{
			get { return m_value; }
		}
	}

	/// <summary>
	/// Additional arguements for the ProflieChanging events. This object provides 
	/// additional information before a profile file is changed; allowing for 
	/// cancelling the process.
	/// </summary>
	public class ProfileChangingArgs : ProfileChangedArgs
	{
		/// <summary>
		/// This defaults to false, so the change goes ahead unless a handler sets Cancel.
		/// </summary>
		private bool m_cancel;

		/// <summary>
		/// Initialises a new instance of the ProfileChangingArgs class.
		/// </summary>
		/// <param name="changeType">The type of change that will occur to the profile.</param>
		/// <param name="section">The section in the profile file that will change.</param>
		/// <param name="entry">The entry in the profile file that will change.</param>
		/// <param name="value">The value that is to be assigned to the section/entry in the profile file.</param>
		public ProfileChangingArgs(ProfileChangeType changeType, string section, string entry, object value)
			: base(changeType, section, entry, value)
		{
		}

		/// <summary>
		/// Gets or sets whether the pending change to the profile should be cancelled or not. If canceled,
		/// the value actioned during the ProfileChanging event will revert to its original value.
		/// </summary>
		public bool Cancel
		{
			get { return m_cancel; }
			// Every handler of one event gets this same instance, so a later handler can undo an
			// earlier handler's Cancel.
			set { m_cancel = value; }
		}
	}
}
