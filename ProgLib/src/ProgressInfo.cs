/*
 * Immutable pair of an integer progress value and a message that defaults to empty, both exposed
 * read-only.
 */
namespace DRAVEVIO.NordeNo.ProgLib
{
	public class ProgressInfo
	{
		private int _value;
		private string _message;

		public ProgressInfo(int value, string mesage = "")
		{
			_value = value;
			_message = mesage;
		}

		public int Value
		{ 
			get
			{ 
				return _value;
			}
		}
		
		public string Message
		{
			get
			{ 
				return _message;
			}
		}
	}
}
