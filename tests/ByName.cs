// Runs the test classes and their tests in name order, so the ones that unload the plug-in
// (Zz*) come last.

using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace TameableAnimals.Tests
{
    public class ByName : ITestCollectionOrderer, ITestCaseOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, System.StringComparer.Ordinal);

        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
            cases.OrderBy(c => c.TestMethod.Method.Name, System.StringComparer.Ordinal);
    }
}
