using System;
using System.Collections;
using SCHEMA.ST4.Index.Core.ProjectExceptions;
using Siemens.Automation.ST4.Commons.Logging;

namespace SCHEMA.ST4.Index.Core
{
	/// <summary>
	/// This (as I beleive) is a very efficient implementation of
	/// a FIFO queue (First In First Out).
	/// 
	/// Provides add / remove O(1).
	/// </summary>
	public class FifoQueue : IEnumerable, IEnumerator
	{
		#region Constructors

		/// <summary>
		/// Creates an uninitialized instance of FifoQueue
		/// </summary>
		public FifoQueue()
		{
			// initialize to empty state
			Reset();
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Resets the queue to empty state
		/// </summary>
		public void Reset()
		{
			// clear list
			lastElement = null;
			firstElement = null;
			count = 0;
		}

		/// <summary>
		/// Removes an object from the queue.
		/// 
		/// The removal process is linear O(n) to the position of the object, unless
		/// the object is the first element (shortest case).
		/// </summary>
		/// <param name="obj">Object to be removed</param>
		public void Remove(object obj)
		{
			// find the object first:
			// to speed the lookup process it is best to start from the front of the list, since
			// deletion is often arranged at this end.
			while(firstElement != null && firstElement.obj.Equals(obj))
			{
				firstElement = firstElement.previousElement;
				--count;
			}

			if(firstElement == null)
			{
				lastElement = null; // last element removed
			}
			else
			{
				// now do a linear search for the rest of the list
				element prev = firstElement;
				while(prev.previousElement != null)
				{
					if(prev.previousElement.obj.Equals(obj))
					{
						// removed element found, remove it:
						// joining its predecessor to it's successor element effectively causes its omission
						prev.previousElement = prev.previousElement.previousElement;
						if(prev.previousElement == null)
							// removal of the last element removes the pointer to last
							lastElement = prev;
						--count;
					}
					else
						prev = prev.previousElement;
				}
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Adds an object to the back of the queue.
		/// 
		/// The add process is linear to the size of the queue.
		/// </summary>
		/// <param name="obj">
		/// The object to be added to the back of the queue.
		/// </param>
		public void Add(object obj)
		{
			// Null cannot be queued, because Dequeue and Circle use null to report an empty queue.
			if(obj == null)
			{
				IndexCoreAssertion exc = new IndexCoreAssertion(IndexCoreAssertion.Keys.ICAS0035, new string[0]);
				Logger.Log(this.GetType(), exc);
				throw exc;
			}
			// create an element containing the reference to the object
			element e = new element(obj);

			// add the object at the end of the queue
			if(lastElement == null)
				// queue is empty before, create new queue
				lastElement = firstElement = e;
			else
			{
				// otherwise append element
				lastElement.previousElement = e;
				lastElement = e;
			}
			++count;
		}

		/// <summary>
		/// Dequeues an object from the queue.
		/// 
		/// The dequeue process is O(1)
		/// </summary>
		/// <returns>Returns the next object from the queue.</returns>
		public object Dequeue()
		{
			if(firstElement == null)
				// queue is empty
				return null;

			// return the firstElement content
			element e = firstElement;

			// remove the element from the queue
			firstElement = firstElement.previousElement;

			// the lastElement reference neccessitates this test
			if(firstElement == null)
				lastElement = null;
			--count;

			return e.obj;
		}

		public int Count
		{
			get { return count; }
		}

		/// <summary>
		/// Moves an element to the end of the queue
		/// </summary>
		/// <returns>
		/// Returns the element that was moved to the end of the queue.
		/// </returns>
		/// 
		/// <remarks>
		/// Circling the queue twice will return the original element.
		/// </remarks>
		public object Circle()
		{
			// Takes the front element to the back; on a one-element queue nothing changes. With
			// two elements, circling twice gives back the original order.
			if(firstElement == null)
				return null;

			element e = firstElement;
			firstElement = firstElement.previousElement;
			if(firstElement != null)
			{
				// append the element
				e.previousElement = null;
				lastElement.previousElement = e;
				lastElement = e;
			}
			else
				// do not change anything in case of one element queue
				firstElement = e;
			return e.obj;
		}
		#endregion

		#region Private Data

		// queue dataValue structure

		/// <summary>
		/// Backend element IEnumerable
		/// </summary>
		protected class element
		{
			public object obj;
			public element previousElement;

			/// <summary>
			/// Creates a new instance of element object
			/// </summary>
			/// <param name="obj">Object to be contained</param>
			public element(object obj)
			{
				this.obj = obj;
			}
		}
		protected element lastElement = null;
		protected element firstElement = null;

		// enumerator data
		protected element enumerableElement;
		protected object enumerableObject;

		protected int count = 0;

		#endregion



		#region IEnumerable Members

		/// <summary>
		/// The queue is its own enumerator, so only one enumeration can run at a time, and starting
		/// a new one resets any other in progress.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			enumerableElement = firstElement;
			return this;
		}

		#endregion

		#region IEnumerator Members

		public bool MoveNext()
		{
			if(enumerableElement == null)
				return false;

			enumerableObject = enumerableElement.obj;
			enumerableElement = enumerableElement.previousElement;
			return true;
		}

		public object Current
		{
			get { return enumerableObject; }
		}

		/// <summary>
		/// Restarts the enumeration at the front of the queue; the queue itself stays as it is.
		/// </summary>
		void IEnumerator.Reset()
		{
			enumerableElement = firstElement;
		}

		#endregion
	}
}
