/*
 * Both exception types keep their text in their own field and property; neither passes it to the
 * base constructor, so Exception.Message stays the default text.
 */
using System;

namespace CopyProject_CS
{
	internal class FileOperationException : Exception
	{
		private string _message;

		public FileOperationException(string str)
		{
			this._message = str;
		}

		public string ExceptionMessage
		{
			get
			{
				return _message;
			}

			set
			{
				_message = value;
			}
		}

	}


	internal class BreakException : Exception
	{
		private string _message;

		public BreakException(string str)
		{
			this._message = str;
		}

		public string BreakMessage
		{
			get
			{
				return _message;
			}

			set
			{
				_message = value;
			}
		}

	}

}
