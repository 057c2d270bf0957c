/*
 * Wraps a list of discovery entries in one serializable object; the list starts empty.
 */
using System;
using System.Collections.Generic;

[Serializable] public sealed class ForgeDiscoveries { public List<ForgeDiscovery> entries = new List<ForgeDiscovery>(); }
