using System;

namespace RalteNex
{
	/// <summary>
	/// Holds a generic Type 1 and 2 Tuple.
	/// </summary>
	public class Pair<T, U> 
	{
		///<value>First element of the tuple.</value>
		private T first;
		///<value>Second element of the tuple.</value>
		private U second;
		
		public Pair() 
		{
			
		}
		public Pair(T first, U second) 
		{
			this.First = first;
			this.Second = second;
		}
		/// <value>First element of the tuple.</value>
		public T First
		{
			get { return first; }
			set { first = value; }
		}
		 
		/// <value>Second element of the tuple.</value>
		public U Second
		{
			get { return second; }
			set { second = value; }
		}		
	}
}
