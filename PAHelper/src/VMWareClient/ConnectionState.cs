/*
 * Lists the states a host connection can be in; ESX connection tests accept only Connected.
 */
namespace VMWareClient
{
    public enum ConnectionState
    {
        Connected
        , Authenticated
        , Stale
        , Disconnected
    } // connectionState enum
} // VMWareClient
