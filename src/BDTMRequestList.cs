using System;
using System.Collections;

using log4net;

namespace org.fentetix.cmcf.bdtm
{
	/// <summary>
	/// Collection of BDTMFileRequest objects
	/// </summary>
    [Serializable]
	public class BDTMRequestList : ICollection
	{
        /// <summary>
        /// Array containing Requests which represent 
        /// active download request associated with this JobID.
        /// This array is never exposed to the end user.
        /// </summary>
		ArrayList myList = new ArrayList(3);


        /// <summary>
        /// Indexing property for walking the array
        /// </summary>
        public BDTMFileRequest this[int index]  
		{
			get 
			{
				// Read-only; an index outside 0..Count-1 throws ArgumentOutOfRangeException.
				return (BDTMFileRequest)myList[index];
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
        /// IsSynchronized is false, so callers must lock on this instance themselves.
        /// </summary>
        public object SyncRoot
		{
			get 
			{
				return this;
			}
		}


		#endregion

        #region IEnumerable implementation
		public System.Collections.IEnumerator GetEnumerator()
		{
			return myList.GetEnumerator();
		}
        #endregion

        /// <summary>
        /// Adds a new download request
        /// </summary>
        public void Add(BDTMFileRequest newRequest)
		{
			// Duplicates and null are accepted.
			myList.Add(newRequest);
		}

        /// <summary>
        /// Removes a specific download request
        /// </summary>
        public void Remove(BDTMFileRequest delRequest)
		{
			// BDTMFileRequest does not override Equals, so only the same instance matches; a
			// deserialized copy is not removed. Nothing happens if no match is found.
			myList.Remove(delRequest);
		}

        /// <summary>
        /// Determines if a particular download request is found.
        /// </summary>
        public bool Contains(BDTMFileRequest findRequest)
        {
            return myList.Contains(findRequest);
        }
    }

}
