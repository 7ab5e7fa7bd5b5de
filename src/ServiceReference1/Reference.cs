namespace PDF2DOCXCSCL.ServiceReference1 {
    using System;
    
    
    [System.Runtime.Serialization.DataContractAttribute(Name="JobResult", Namespace="http://tempuri.org/")]
    public partial class JobResult {
        
        /// <summary>
        /// DataContractSerializer matches members by name. A member missing from a reply stays at
        /// its default: null for the strings and 0 for PageCount.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string JobGuid { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int PageCount { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Errors { get; set; }
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="JobEnum", Namespace="http://tempuri.org/")]
    public partial class JobEnum {
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="JobEnumFilter", Namespace="http://tempuri.org/")]
    public partial class JobEnumFilter {
    }
    
    /// <summary>
    /// The client of the conversion service, built from the endpoint in App.config, with the calls
    /// that Job makes.
    /// </summary>
    public partial class WSTService2Client : System.ServiceModel.ClientBase<PDF2DOCXCSCL.ServiceReference1.IWSTService2> {
        
        /// <summary>
        /// With no arguments, ClientBase looks up the one endpoint for IWSTService2 in the
        /// configuration file. Having none, or more than one, throws when the client is built.
        /// </summary>
        public WSTService2Client() {
        }
        
        /// <summary>
        /// The arguments pass through unchanged. A service fault or a lost connection comes back to
        /// the caller as an exception rather than as a JobResult.
        /// </summary>
        public PDF2DOCXCSCL.ServiceReference1.JobResult UploadJobEx8(string ext, string settingsName, string gfiName, int maxPage, string outExts, string outExt, string label, int priority, byte[] data, string pages, bool usePages) {
            return base.Channel.UploadJobEx8(ext, settingsName, gfiName, maxPage, outExts, outExt, label, priority, data, pages, usePages);
        }
        
        public int GetStatus(string jobID) {
            return base.Channel.GetStatus(jobID);
        }
        
        public PDF2DOCXCSCL.ServiceReference1.JobResult GetJob(string jobID) {
            return base.Channel.GetJob(jobID);
        }
        
        public string GetResultExt(string jobID, int index) {
            return base.Channel.GetResultExt(jobID, index);
        }
        
        public byte[] DownloadResult(string jobID, int index, bool removeFile) {
            return base.Channel.DownloadResult(jobID, index, removeFile);
        }
    }
}

namespace PDF2DOCXCSCL {
    
    
    [System.Runtime.Serialization.DataContractAttribute(Name="EngineSettings", Namespace="http://tempuri.org/")]
    public partial class EngineSettings {
    }
    
    [System.Runtime.Serialization.DataContractAttribute(Name="WebServiceUser", Namespace="http://tempuri.org/")]
    public partial class WebServiceUser {
    }
}
