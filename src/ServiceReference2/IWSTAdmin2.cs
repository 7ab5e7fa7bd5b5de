namespace PDF2DOCXCSCL.ServiceReference2 {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="ServiceReference2.IWSTAdmin2")]
    public interface IWSTAdmin2 {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTAdmin2/IsStarted", ReplyAction="http://tempuri.org/IWSTAdmin2/IsStartedResponse")]
        bool IsStarted();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTAdmin2/Start", ReplyAction="http://tempuri.org/IWSTAdmin2/StartResponse")]
        void Start();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTAdmin2/Stop", ReplyAction="http://tempuri.org/IWSTAdmin2/StopResponse")]
        void Stop();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTAdmin2/DownloadProfile", ReplyAction="http://tempuri.org/IWSTAdmin2/DownloadProfileResponse")]
        string DownloadProfile(string profileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTAdmin2/UploadProfile", ReplyAction="http://tempuri.org/IWSTAdmin2/UploadProfileResponse")]
        bool UploadProfile(string profileName, string content);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTAdmin2/DeleteProfile", ReplyAction="http://tempuri.org/IWSTAdmin2/DeleteProfileResponse")]
        bool DeleteProfile(string profileName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTAdmin2/GetProfiles", ReplyAction="http://tempuri.org/IWSTAdmin2/GetProfilesResponse")]
        PDF2DOCXCSCL.EngineSettings[] GetProfiles();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTAdmin2/AddUser", ReplyAction="http://tempuri.org/IWSTAdmin2/AddUserResponse")]
        bool AddUser(string userName, string password, int rights);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTAdmin2/ChangeUserPassword", ReplyAction="http://tempuri.org/IWSTAdmin2/ChangeUserPasswordResponse")]
        bool ChangeUserPassword(string userName, string newPassword);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTAdmin2/DeleteUser", ReplyAction="http://tempuri.org/IWSTAdmin2/DeleteUserResponse")]
        bool DeleteUser(string userName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTAdmin2/ModifyUserRights", ReplyAction="http://tempuri.org/IWSTAdmin2/ModifyUserRightsResponse")]
        bool ModifyUserRights(string userName, int rights);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IWSTAdmin2/GetUsers", ReplyAction="http://tempuri.org/IWSTAdmin2/GetUsersResponse")]
        PDF2DOCXCSCL.WebServiceUser[] GetUsers();
    }
}
