/*
 * Break-trace hooks with empty bodies; ConditionalAttribute removes every call outside editor
 * builds.
 */
using System.Diagnostics;
public static class ForgeBreakTrace{[Conditional("UNITY_EDITOR")]public static void Begin(){}[Conditional("UNITY_EDITOR")]public static void Mark(string stage){}}
