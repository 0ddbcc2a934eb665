/*
 * Drives CInvoke's static commands against the Sample class from this test assembly. The tests
 * check the TResult code each command returns and, for reads and calls, the value left in
 * WorkInstance.Result. Every command takes one caret-separated string, usually an assembly nick,
 * an instance nick, a type or member name, a further field, then arguments. Steps within a test
 * depend on order, since later commands look up instances that earlier ones made.
 */
using Xunit;

namespace SSWorkBench.Tests
{
    // CInvoke keeps its state in static fields, so every test runs in this one collection.
    [Collection("CInvoke")]
    public class CInvokeTests
    {
        /// <summary>
        /// The assembly holding Sample is this test assembly, so loading this path makes Sample
        /// reachable by its full name.
        /// </summary>
        static readonly string m_path = typeof(Sample).Assembly.Location;
        const string m_type = "SSWorkBench.Tests.Sample";

        public CInvokeTests() {
            // Reset runs before the load so that instances from an earlier test cannot leak in,
            // and every test starts with only the nick t loaded.
            CInvoke.Reset("");
            CInvoke.LoadAssembly("t^" + m_path);
        }

        /// <summary>
        /// Casting the int code to TResult makes Assert.Equal compare enum members and print their
        /// names on failure.
        /// </summary>
        static TResult Run(System.Func<string, int> command, string arg) {
            return (TResult)command(arg);
        }

        [Fact]
        public void LoadAssembly() {
            Assert.Equal(TResult.ActionLoadedAssemblyOk, Run(CInvoke.LoadAssembly, "load^" + m_path));
            // Repeating the same nick and path reports ActionAssemblyExists instead of loading
            // again.
            Assert.Equal(TResult.ActionAssemblyExists, Run(CInvoke.LoadAssembly, "load^" + m_path));
            Assert.Equal(TResult.ActionLoadAssemblyFail, Run(CInvoke.LoadAssembly, "missing^no/such.dll"));
        }

        [Fact]
        public void CreateType() {
            // The trailing 7 goes to Sample(int), so Value reads back as 7.
            Assert.Equal(TResult.ActionCreatedType, Run(CInvoke.CreateType, "t^s^" + m_type + "^x^7"));
            Assert.Equal(TResult.ActionInvokedOk, Run(CInvoke.GetProperty, "t^s^Value"));
            Assert.Equal(7, CInvoke.WorkInstance.Result);
            // No assembly was loaded under the nick none.
            Assert.Equal(TResult.ActionAssemblyNotFound, Run(CInvoke.CreateType, "none^s2^" + m_type + "^x"));
            // The nick s is already taken, so this fails even though the arguments differ.
            Assert.Equal(TResult.ActionTypeExists, Run(CInvoke.CreateType, "t^s^" + m_type + "^x"));
            // A type that cannot be made takes no slot and leaves the nick free.
            Assert.Equal(TResult.ActionCreateTypeFail, Run(CInvoke.CreateType, "t^u^No.Such^x"));
            // The text abc cannot become the int that Sample(int) needs.
            Assert.Equal(TResult.ActionCreateTypeFail, Run(CInvoke.CreateType, "t^u^" + m_type + "^x^abc"));
            Assert.Equal(TResult.ActionCreatedType, Run(CInvoke.CreateType, "t^u^" + m_type + "^x"));
            // The table holds 100; a 101st fails and later lookups still work.
            for (int i = 2; i < 100; i++)
                CInvoke.CreateType("t^n" + i + "^" + m_type + "^x");
            // The nicks s, u and n2 to n99 already fill all 100 slots, so full would be the 101st.
            Assert.Equal(TResult.ActionFail, Run(CInvoke.CreateType, "t^full^" + m_type + "^x"));
            Assert.Equal(TResult.ActionInvokeFail, Run(CInvoke.GetProperty, "t^full^Value"));
        }

        [Fact]
        public void SetAndGetProperty() {
            CInvoke.CreateType("t^s^" + m_type + "^x");
            Assert.Equal(TResult.ActionInvokedOk, Run(CInvoke.GetProperty, "t^s^Text"));
            // An unset string property reads back as the text null.
            Assert.Equal("null", CInvoke.WorkInstance.Result);
            // The quotes around 'abc' are stripped before the value is stored.
            Assert.Equal(TResult.ActionInvokedOk, Run(CInvoke.SetProperty, "t^s^Text^x^'abc'"));
            Assert.Equal(TResult.ActionInvokedOk, Run(CInvoke.GetProperty, "t^s^Text"));
            Assert.Equal("abc", CInvoke.WorkInstance.Result);
            Assert.Equal(TResult.ActionException, Run(CInvoke.SetProperty, "t^s^Text^x"));
        }

        [Fact]
        public void Invoke() {
            CInvoke.CreateType("t^a^" + m_type + "^x^2");
            CInvoke.CreateType("t^b^" + m_type + "^x^10");
            Assert.Equal(TResult.ActionInvokedOk, Run(CInvoke.Invoke, "t^a^Add^x^2^3"));
            Assert.Equal(5, CInvoke.WorkInstance.Result);
            // Here b names instance b, so 2 + 10 gives 12.
            CInvoke.Invoke("t^a^Merge^x^b");
            Assert.Equal(12, CInvoke.WorkInstance.Result);
            // Greet(bool) cannot take "bob", so the call falls to Greet(string).
            CInvoke.Invoke("t^a^Greet^x^bob");
            Assert.Equal("hello bob", CInvoke.WorkInstance.Result);
            // The text 1,2,3 is split into the int[] that Sum takes.
            CInvoke.Invoke("t^a^Sum^x^1,2,3");
            Assert.Equal(6, CInvoke.WorkInstance.Result);
            CInvoke.Invoke("t^a^IsNull^x^null");
            Assert.Equal(true, CInvoke.WorkInstance.Result);
            // An unknown method gives ActionException, while an unknown instance gives
            // ActionInvokeFail.
            Assert.Equal(TResult.ActionException, Run(CInvoke.Invoke, "t^a^Nope^x"));
        }

        [Fact]
        public void DeleteAndReset() {
            foreach (string nick in new[] { "a", "b", "c" })
                CInvoke.CreateType("t^" + nick + "^" + m_type + "^x");
            Assert.Equal(TResult.ActionSuccess, Run(CInvoke.Delete, "b"));
            Assert.Equal(TResult.ActionInvokedOk, Run(CInvoke.GetProperty, "t^a^Value"));
            Assert.Equal(TResult.ActionInvokeFail, Run(CInvoke.GetProperty, "t^b^Value"));
            Assert.Equal(TResult.ActionInvokedOk, Run(CInvoke.GetProperty, "t^c^Value"));
            // Reset removes every instance, so a and c can no longer be found.
            Assert.Equal(TResult.ActionSuccess, Run(CInvoke.Reset, ""));
            Assert.Equal(TResult.ActionInvokeFail, Run(CInvoke.GetProperty, "t^a^Value"));
            Assert.Equal(TResult.ActionInvokeFail, Run(CInvoke.GetProperty, "t^c^Value"));
        }

        [Fact]
        public void SSBreakPoint() {
            Assert.Equal(TResult.ActionSuccess, Run(CInvoke.SSBreakPoint, ""));
        }
    } // class CInvokeTests
} // namespace SSWorkBench.Tests
