/*
 * Defines an empty internal SuppressUnmanagedCodeSecurityAttribute in System.Security, with no
 * members or behaviour.
 */
using System;

namespace System.Security
{
    internal class SuppressUnmanagedCodeSecurityAttribute : Attribute
    {
        
    }
}
