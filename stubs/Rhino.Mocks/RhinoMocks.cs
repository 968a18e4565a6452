// Stand-in for Rhino.Mocks (the tests' mocking library), written on Castle.Core DynamicProxy: stubs keep property
// values and event handlers, Stub(...) rules return values or run actions (first match wins), other calls return default.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Castle.DynamicProxy;

namespace Rhino.Mocks
{
    /// <summary>
    /// Builds Castle DynamicProxy objects, each with one StubInterceptor, which records Stub and
    /// Raise lambdas as rules. Later calls are answered from the first matching rule, from
    /// remembered property values and event handlers, or with default values.
    /// </summary>
    public static class MockRepository
    {
        private static readonly ProxyGenerator Generator = new ProxyGenerator();

        public static T GenerateStub<T>(params object[] argumentsForConstructor) where T : class
        {
            var interceptor = new StubInterceptor();
            return typeof(T).IsInterface
                ? (T)Generator.CreateInterfaceProxyWithoutTarget(typeof(T), interceptor)
                : (T)Generator.CreateClassProxy(typeof(T), argumentsForConstructor, interceptor);
        }

        /// <summary>
        /// This only returns a stub, so the result keeps property values and has no expectations to
        /// verify. In Rhino Mocks, GenerateMock makes a dynamic mock, whose properties do not keep
        /// assigned values unless set up to.
        /// </summary>
        public static T GenerateMock<T>(params object[] argumentsForConstructor) where T : class
        {
            return GenerateStub<T>(argumentsForConstructor);
        }
    }

    public static class RhinoMocksExtensions
    {
        public static MethodOptions<R> Stub<T, R>(this T mock, Func<T, R> action) where T : class
        {
            return StubCall<T, R>(mock, m => action(m));
        }

        public static MethodOptions<object> Stub<T>(this T mock, Action<T> action) where T : class
        {
            return StubCall<T, object>(mock, action);
        }

        // Raises an event of the stub, named by a subscription lambda such as `x => x.Changed += null`.
        public static void Raise<T>(this T mock, Action<T> eventSubscription, object sender, EventArgs args) where T : class
        {
            var interceptor = StubInterceptor.Of(mock);
            var call = interceptor.Record(() => eventSubscription(mock));
            if (!call.Method.Name.StartsWith("add_"))
            {
                throw new InvalidOperationException("Raise needs an event subscription, e.g. x => x.SomeEvent += null.");
            }
            interceptor.Events.TryGetValue(call.Method.Name.Substring(4), out var handler);
            try
            {
                handler?.DynamicInvoke(sender, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static MethodOptions<R> StubCall<T, R>(T mock, Action<T> action)
        {
            var interceptor = StubInterceptor.Of(mock);
            var rule = interceptor.Record(() => action(mock));
            if (rule.Constraints.Count != 0 && rule.Constraints.Count != rule.Arguments.Length)
            {
                throw new InvalidOperationException("Use Arg<T> constraints for all arguments of " + rule.Method.Name + " or for none.");
            }
            interceptor.Rules.Add(rule);
            return new MethodOptions<R>(rule);
        }
    }

    public sealed class MethodOptions<T>
    {
        private readonly StubRule rule;

        internal MethodOptions(StubRule rule)
        {
            this.rule = rule;
        }

        public MethodOptions<T> Return(T objToReturn)
        {
            rule.HasReturn = true;
            rule.ReturnValue = objToReturn;
            return this;
        }

        public MethodOptions<T> WhenCalled(Action<MethodInvocation> action)
        {
            rule.WhenCalled += action;
            return this;
        }

        public MethodOptions<T> IgnoreArguments()
        {
            rule.AnyArguments = true;
            return this;
        }
    }

    // The call being answered by a rule: Arguments is the call's own array, so values written for out/ref parameters
    // reach the caller; ReturnValue starts as the rule's Return value (or default) and is what the call returns.
    public sealed class MethodInvocation
    {
        internal MethodInvocation(object[] arguments, object returnValue)
        {
            Arguments = arguments;
            ReturnValue = returnValue;
        }

        public object[] Arguments { get; }

        public object ReturnValue { get; set; }
    }

    /// <summary>
    /// Arg&lt;T&gt;.Is offers only Anything in this stub. Rhino Mocks also has constraints such as
    /// Equal and NotNull, and Arg&lt;T&gt;.Matches.
    /// </summary>
    public static class Arg<T>
    {
        public static IsArg<T> Is => new IsArg<T>();
    }

    public sealed class IsArg<T>
    {
        internal IsArg()
        {
        }

        public T Anything
        {
            get
            {
                StubInterceptor.Constraints.Add(a => true);
                return default(T);
            }
        }
    }

    internal sealed class StubRule
    {
        internal MethodInfo Method;
        internal object[] Arguments;
        internal List<Predicate<object>> Constraints;
        internal bool AnyArguments, HasReturn;
        internal object ReturnValue;
        internal Action<MethodInvocation> WhenCalled;

        internal bool Matches(MethodInfo method, object[] arguments)
        {
            var parameters = method.GetParameters();
            return method == Method && Enumerable.Range(0, arguments.Length).All(i => AnyArguments || parameters[i].IsOut
                || (Constraints.Count > 0 ? Constraints[i](arguments[i]) : Equals(Arguments[i], arguments[i])));
        }
    }

    internal sealed class StubInterceptor : IInterceptor
    {
        [ThreadStatic]
        private static List<Predicate<object>> constraints;
        private StubRule recorded;
        private bool recording;

        internal static List<Predicate<object>> Constraints => constraints ?? (constraints = new List<Predicate<object>>());

        internal List<StubRule> Rules { get; } = new List<StubRule>();

        internal Dictionary<string, Delegate> Events { get; } = new Dictionary<string, Delegate>();

        private Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        internal static StubInterceptor Of(object mock)
        {
            var interceptor = (mock as IProxyTargetAccessor)?.GetInterceptors().OfType<StubInterceptor>().FirstOrDefault();
            return interceptor ?? throw new InvalidOperationException("Not a stub made by MockRepository.");
        }

        // Runs the lambda against the proxy without effect and returns its last call with the Arg<T> constraints met.
        internal StubRule Record(Action action)
        {
            Constraints.Clear();
            recorded = null;
            recording = true;
            try
            {
                action();
            }
            finally
            {
                recording = false;
            }
            if (recorded == null)
            {
                throw new InvalidOperationException("The lambda made no call on the stub.");
            }
            recorded.Constraints = new List<Predicate<object>>(Constraints);
            Constraints.Clear();
            return recorded;
        }

        public void Intercept(IInvocation invocation)
        {
            var method = invocation.GetConcreteMethod();
            var type = method.ReturnType;
            invocation.ReturnValue = type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            if (recording)
            {
                recorded = new StubRule { Method = method, Arguments = (object[])invocation.Arguments.Clone() };
                return;
            }
            string name = method.Name, member = name.Substring(name.IndexOf('_') + 1);
            bool special = method.IsSpecialName, adding = special && name.StartsWith("add_");
            if (adding || special && name.StartsWith("remove_"))
            {
                Events.TryGetValue(member, out var handler);
                var change = (Delegate)invocation.Arguments[0];
                Events[member] = adding ? Delegate.Combine(handler, change) : Delegate.Remove(handler, change);
                return;
            }
            var rule = Rules.FirstOrDefault(r => r.Matches(method, invocation.Arguments));
            if (rule != null)
            {
                var call = new MethodInvocation(invocation.Arguments, rule.HasReturn ? rule.ReturnValue : invocation.ReturnValue);
                rule.WhenCalled?.Invoke(call);
                invocation.ReturnValue = call.ReturnValue;
            }
            else if (special && name.StartsWith("get_") && invocation.Arguments.Length == 0 && Properties.TryGetValue(member, out var value))
            {
                invocation.ReturnValue = value;
            }
            else if (special && name.StartsWith("set_") && invocation.Arguments.Length == 1)
            {
                Properties[member] = invocation.Arguments[0];
            }
        }
    }
}
