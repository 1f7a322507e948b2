using System;
using UnityEngine;

namespace Desktop
{
    // Response from a CloudFunction containing a One Time Login Token
    [Serializable]
    public class CustomTokenResponse
    {
        public string customToken; // token that can be used to authenticate
    }

    [Serializable]
    public class BUOWrapper
    {
        public string metadata;
    }

    [Serializable]
    public class MetadataWrapper
    {
        public string token; // branchio one time login token
        public string use_jwt; // str(True, False),
        public string action; // internal intent string
        public string remember;
    }

    // Request structure for the CloudFunction that maps to a OTLT
    [Serializable]
    public class RedeemRequest
    {
        public string token; // branch one time login token
    }
    
    // Redeemed OTLT C# struct from a Json
    [Serializable]
    public class LoginTokenResponse
    {
        public string customToken;
        public string uid;
    }

    [Serializable]
    public class LoginErrorResponse 
    {
        public string error;
    }
}
