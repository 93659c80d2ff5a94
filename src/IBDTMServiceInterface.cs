using System;

using BITSInterop;

namespace org.fentetix.cmcf.bdtm {
	/// <summary>
	/// The calls that the BDTM service answers; BDTMRemotingInterface reaches them over .NET Remoting.
	/// </summary>
	public interface IBDTMServiceInterface {
		Guid request(String URL, String hash, BG_JOB_PRIORITY priority);
		Guid request(String URL, String hash, BG_JOB_PRIORITY priority, bool overrideProxy);
		bool complete(Guid reqID, String destinationFilePath);
		bool cancel(Guid reqID);
		bool suspend(Guid reqID);
		bool resume(Guid reqID);
		bool exists(Guid reqID);
		bool disconnect(Guid reqID);
		bool setNotifyPort(Guid reqID, int port);
		bool setPriority(Guid reqID, BG_JOB_PRIORITY newPriority);
		bool isAlive();
		void resetBDTM();
		XmlBDTMJobList getBDTMJobList();
		bool updateBDTMFromDirectory(String manifestPath, String directoryOfFiles);
		DateTime bdtmBuildDate();
	}
}
