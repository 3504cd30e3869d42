/*
 * STAND-IN for the Revit API (Revit is the host CAD program and can't be had here): the class
 * attributes Revit reads off an external application or command. Not Revit; only what the add-in uses.
 */
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual
    }

    public enum RegenerationOption
    {
        Manual
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option)
        {
        }
    }
}
