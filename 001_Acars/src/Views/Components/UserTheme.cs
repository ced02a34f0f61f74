/*
 * Theme choices; Default carries the Description "System".
 */
using System.ComponentModel;

namespace Acars.Views.Components;

public enum UserTheme
{
    [Description("System")]
    Default,
    [Description("Light")]
    Light,
    [Description("Dark")]
    Dark
}
