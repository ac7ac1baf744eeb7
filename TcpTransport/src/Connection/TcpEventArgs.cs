/*
 * Event arguments that carry a byte array, set once at construction and exposed read-only through
 * Data.
 */
using System;

namespace TcpTransport.Connection
{
	public class TcpEventArgs : EventArgs
	{
		#region Private Attributes


		private byte[] data;
		#endregion
        #region Constructors

		public TcpEventArgs(byte[] data)
		{
			// Keeps the caller's array reference, so later changes to that array show through
			// Data.
			this.data = data;
		}
        #endregion
        #region Properties

		public byte[] Data
		{
			get
			{
				return data;
			}
		}
		#endregion
	
	
	}
}
