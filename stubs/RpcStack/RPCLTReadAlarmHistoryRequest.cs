// Stand-in for the stack's alarm history request: what a search matches.
namespace RPC
{
    public static class RPCLTReadAlarmHistoryRequest
    {
        public enum SearchType : byte
        {
            SEARCH_CLEARED = 1,
            SEARCH_ACTIVE = 2
        }
    }
}
