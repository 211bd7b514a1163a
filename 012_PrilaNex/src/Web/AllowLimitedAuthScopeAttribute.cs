using System;

namespace PrilaNex.Web
{
    /// <summary>
    /// Lets tokens whose scope is not "full" reach the action or controller it marks
    /// (LimitedAuthScopeFilter checks it).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class AllowLimitedAuthScopeAttribute : Attribute
    {
    }
}
