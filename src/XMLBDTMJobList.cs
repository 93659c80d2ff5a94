/*
 * Collects download jobs into a serializable, add-only list that can be copied by value, such as
 * the job list the service returns over remoting; the indexer casts entries back to
 * BDTMDownloadJob.
 */
using System;
using System.Collections;

namespace org.fentetix.cmcf.bdtm
{
	/// <summary>
	/// Collection of BDTMDownloadJob objects
	/// </summary>
    [Serializable]
	public class XmlBDTMJobList : ICollection
	{
		private ArrayList myList = new ArrayList(3);

        public BDTMDownloadJob this[int index]
		{
			get 
			{
				return (BDTMDownloadJob)myList[index];
			}
		}
		#region ICollection implementation

        public bool IsSynchronized
		{
			get 
			{
				return false;
			}
		}

        public int Count
		{
			get 
			{
				return myList.Count;
			}
		}

        public void CopyTo(Array array, int index)
		{
			myList.CopyTo(array, index);
		}

        /// <summary>
        /// SyncRoot is the list itself and IsSynchronized is false, so callers that share the list
        /// across threads must do their own locking.
        /// </summary>
        public object SyncRoot
		{
			get 
			{
				return this;
			}
		}

        public IEnumerator GetEnumerator()
		{
			return myList.GetEnumerator();
		}
		#endregion

        public void Add(BDTMDownloadJob newJob)
		{
			myList.Add(newJob);
		}
	}

}
