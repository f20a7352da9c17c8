namespace SOLNOTEC.Support
{
    // How the last HTTP call of a SOLNOTECHttp ended
    public enum HttpOutcome
    {
        // 2xx
        Ok,
        // 401, 403
        Refused,
        // 429, 503
        Later,
        // No answer came: connection refused, time-out
        NoAnswer,
        // Any other status
        Failed
    }
}
