// Stand-in for SQL Server, written for SQL Expeditor: an error that goes back to the client as
// an ERROR token of class 16.
using System;

namespace SqlServerStandIn
{
	public class DatabaseException : Exception
	{
		public readonly int Number;

		public DatabaseException(int number, string format, params object[] args) : base(string.Format(format, args))
		{
			this.Number = number;
		}
	}
}
