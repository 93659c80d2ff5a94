using System;
using System.Text;

namespace org.fentetix.cmcf.bdtm
{
	/// <summary>
	/// This class represents an individual request for download
	/// </summary>
    [Serializable]
	public class BDTMFileRequest
	{
        /// <summary>
        /// Sets the client.
        /// </summary>
        /// <param name="client"></param>
        internal void setCallback(BDTMClientCallback client)
        {
            // Internal and not a property setter, so only this assembly attaches a callback, and
            // serialized copies never carry it.
            myClient = client;
        }

        /// <summary>
        /// The unique request ID for each request associated with a particular download (BITS) job ID.
        /// </summary>
        public Guid ReqID
		{
			get 
			{
				return myReqID;
			}
			set 
			{
				myReqID = value;
			}
		}

        /// <summary>
        /// The start of this download request.
        /// </summary>
        public DateTime StartTime
		{
			get 
			{
				return myStartTime;
			}
			set 
			{
				myStartTime = value;
			}
		}

        /// <summary>
        /// Gets the BDTMClientCallback for the request.
        /// </summary>
        public BDTMClientCallback Client
        {
            // On a copy made by deserialization this is null, since the field is skipped.
            get
            {
                return myClient;
            }
        }

        public override string ToString()
        {
            StringBuilder temp = new StringBuilder();

            // Gives e.g. "<start time> {<guid>}"; the time text follows the current culture.
            temp.Append(StartTime.ToString());
            temp.Append(" {");
            temp.Append(ReqID);
            temp.Append("}");
            
            return temp.ToString();
        }


		private Guid myReqID = Guid.Empty;
		private DateTime myStartTime = DateTime.MinValue;
        // A live link to one client's callback: it does not go out with the job list.
        [NonSerialized]
        private BDTMClientCallback myClient = null;
    }


}
