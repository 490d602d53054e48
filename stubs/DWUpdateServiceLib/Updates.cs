// Stand-in for the update service's list of updates (DWUpdateServiceLib is a COM library on
// Windows): enumerable, and its items are numbered from 1.
using System.Collections;

namespace DWUpdateServiceLib
{
	public class Updates : IEnumerable
	{
		private ArrayList items = new ArrayList();

		internal void Add(Update update)
		{
			items.Add(update);
		}

		public int Count
		{
			get { return items.Count; }
		}

		public Update this[int index]
		{
			get { return (Update)items[index - 1]; }
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}
}
