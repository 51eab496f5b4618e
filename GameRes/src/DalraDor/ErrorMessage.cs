using System.Collections.Generic;

namespace DalraDor
{
	/// <summary>
	/// Collects error messages; IsError is true while any is held.
	/// </summary>
	public class ErrorMessage
	{
		public List<string> Errors { get; private set; } = new List<string>();

		public bool IsError { get { return Errors.Count > 0; } }

		public void ClearError()
		{
			Errors.Clear();
		}

		public virtual void AddError(string message)
		{
			Errors.Add(message);
		}
	}
}
