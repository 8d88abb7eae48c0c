/*
 * Runs the feature self-test, here made up of only the fixed-bar check on folder.
 */
using System;
internal static partial class FeatureSelfTest
{
    internal static void Run(string folder, Action<bool, string> check) { CheckFixedBars(folder, check); }
}
