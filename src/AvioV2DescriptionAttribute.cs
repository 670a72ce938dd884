/*
 * Subclasses DescriptionAttribute without adding behaviour, so a reflection lookup for this type
 * finds only members marked with it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace NVXTool
{
    [AttributeUsage(AttributeTargets.All)]
    public class AvioV2DescriptionAttribute : DescriptionAttribute
    {
        public AvioV2DescriptionAttribute(string description) : base(description) { }
    }
}
