/*
 * Exercises the IoC container as the program builds it, from an XML configuration. A small set of
 * test types is resolved through TestContainer.Create: a reused clock, a job that takes the clock
 * both by constructor and by an injected field, a boss that holds a factory of jobs, and a pair of
 * classes whose constructors need each other. The tests check instance reuse, generated factories,
 * ActivateAll results and how constructor cycles are reported. Each test builds its own container,
 * so no state passes between them.
 */
using System;
using System.Xml;
using LorriNo.Core.ActionInterfaces;
using LorriNo.Core.IoC;
using Xunit;

namespace Tests
{
    public interface IClock { }
    public interface IUnregistered { }

    /// <summary>
    /// SaveAndUseExisting is expected to hand out one Clock for every request, which is why both
    /// jobs and the injected field in the first test see the same instance.
    /// </summary>
    [ServiceProvider(ReusePolicy.SaveAndUseExisting)]
    public class Clock : IClock { }

    public class Job
    {
        public readonly IClock Clock;
        /// <summary>
        /// Filled by the container after construction, not through the constructor; the first test
        /// expects it to be the same object as the one passed to the constructor.
        /// </summary>
        [Injected] public Clock InjectedClock;
        public Job(IClock clock) { Clock = clock; }
    }

    public class Boss
    {
        public readonly IFactory<Job> Jobs;
        public Boss(IFactory<Job> jobs) { Jobs = jobs; }
    }

    /// <summary>
    /// Each constructor needs the other, so resolving either one can never finish; the third test
    /// expects the container to detect this.
    /// </summary>
    public class Chicken { public Chicken(Egg egg) { } }
    public class Egg { public Egg(Chicken chicken) { } }

    public static class TestContainer
    {
        /// <summary>The container as the program builds it: from an XML configuration.</summary>
        public static Container Create()
        {
            var xml = new XmlDocument();
            // Names this test assembly as the one to scan and pre-registers the auto-factory
            // plugin, which is what lets Boss receive an IFactory<Job> without any registered
            // implementation.
            xml.LoadXml("<Config><Assemblies><Assembly name='Tests'/></Assemblies>"
                + "<PreRegisterPlugins><Plugin type='LorriNo.Core.IoC.Plugins.AutoFactoryPlugin, CyvaRio'/></PreRegisterPlugins></Config>");
            return new Container(new XmlContainerConfiguration(xml));
        }
    }

    public class ContainerTests
    {
        [Fact]
        public void BuildsTheObjectGraphFromXmlHonouringReuseAndFactories()
        {
            var container = TestContainer.Create();

            var boss = container.GetObject<Boss>();
            Job first = boss.Jobs.Create(), second = boss.Jobs.Create();

            Assert.NotSame(first, second);
            Assert.Same(first.Clock, second.Clock);
            Assert.Same(first.Clock, first.InjectedClock);
            Assert.Same(container, container.GetObject<Container>());
        }

        [Fact]
        public void FactoriesAreOnlyMadeForProvidersThatAlwaysCreateNew()
        {
            var container = TestContainer.Create();

            // Clock is reused, so no factory is made for it and the request throws; ActivateAll
            // yields an empty result for an interface with no provider, and exactly one object for
            // IClock.
            Assert.Throws<Exception>(() => container.GetObject<IFactory<Clock>>());
            Assert.Empty(container.ActivateAll<IUnregistered>());
            Assert.Single(container.ActivateAll<IClock>());
        }

        [Fact]
        public void ConstructorCyclesAreReported()
        {
            // The loop walks down to the innermost exception, so the message check holds however
            // many layers wrap the detection.
            var ex = Assert.Throws<Exception>(() => TestContainer.Create().GetObject<Chicken>());
            while (ex.InnerException != null) ex = ex.InnerException;
            Assert.Equal("Service provider circular dependency detected", ex.Message);
        }
    }
}
