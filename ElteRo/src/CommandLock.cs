/*
 * Process-wide flag that blocks concurrent exports: Acquire succeeds only when the flag is clear
 * and then sets it, and Release clears it.
 */
namespace ElteRo
{

	static class CommandLock
	{
		static readonly object lockObj = new object();
		static bool acquired = false;

		public static bool Acquire()
		{
			lock (lockObj)
			{
				if (acquired)
				{
					return false;
				}
				acquired = true;
				return true;
			}
		}

		public static void Release()
		{
			lock (lockObj)
			{
				acquired = false;
			}
		}
	}

}
