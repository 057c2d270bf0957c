/*
 * Serializable record pairing a string id with an integer count.
 */
using System;
using UnityEngine;
[Serializable]public sealed class ForgeUseStack{public string id;public int count;}
