// Small working replacement of the MountUp (MountUpRestored) mod: the mount table as a network package
// (global namespace, next to Setup).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MountUp;
using UnityEngine;

public static class CfgPackage
{
}
