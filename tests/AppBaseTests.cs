using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Renlerex.App.Base;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Renlerex.Tests
{
    public class AppBaseTests
    {
        /// <summary>
        /// Wraps each protected helper of AppModelBase in a public member so the tests can call it
        /// directly; Name and Diff read and write the same _name field.
        /// </summary>
        class Model : AppModelBase<string[]>
        {
            public Model(string[] args) : base(args) { }
            public void Log(string s) => InvokeLog(s);
            public void Log(object o) => InvokeLog(o);
            public void Log(Exception e, string context) => InvokeLog(e, context);

            string _name;
            public string Name { get => _name; set => SetNotify(ref _name, value); }
            /// <summary>
            /// Because Diff shares _name with Name, setting Diff to "a" after Name is already "a"
            /// finds no difference and raises nothing.
            /// </summary>
            public string Diff { get => _name; set => SetNotifyIfDiff(ref _name, value); }
            public void If(bool b) => NotifyIf(() => b, "If");
            public void Do(Action a) => DoNotify(a, "Do");
            public void Many(params string[] names) => Notify(names);
            public void Track() => EnableTracking();
            public void Track(NotifyBaseChanges provider) => EnableTracking(provider);
        }

        class View : ViewModelBase<Model>
        {
            public View(Model m) : base(m) { }
        }

        [Fact]
        public void OneHandlerHearsEveryModelsLog()
        {
            var heard = new List<LogEventArgs>();
            EventHandler<LogEventArgs> h = (s, e) => heard.Add(e);
            // LogMessage is static, so the handler is removed in finally; otherwise it would go on
            // collecting the logs of later tests even after a failure here.
            ModelBase.LogMessage += h;
            var a = new Model(null);
            var b = new Model(null);
            try
            {
                a.Log("text");
                b.Log((object)42);
                // A null string is logged as an empty message, as the third expected entry shows.
                a.Log((string)null);
                b.Log(new InvalidOperationException("boom"), "ctx");
            }
            finally { ModelBase.LogMessage -= h; }
            // The object 42 becomes its text "42", and the exception logged with context "ctx"
            // becomes "ctx: boom".
            Assert.Equal(new[] { "text", "42", "", "ctx: boom" }, heard.ConvertAll(e => e.Message));
            Assert.Equal(new object[] { a, b, a, b }, heard.ConvertAll(e => e.Source));
            Assert.All(heard, e => Assert.Equal(LogEventPriority.Standard, e.Priority));
            // When is compared with local time, with five seconds allowed for a slow run.
            Assert.All(heard, e => Assert.True((DateTime.Now - e.When).TotalSeconds < 5));
        }

        [Fact]
        public void HelpersRaisePropertyChangedWithTheRightNames()
        {
            var m = new Model(null);
            var names = new List<string>();
            m.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            var ran = false;
            m.Name = "a";
            // SetNotify raises PropertyChanged even when the value does not change, so this second
            // "a" adds a second "Name".
            m.Name = "a";
            m.Diff = "a";
            m.Diff = "b";
            m.If(false);
            m.If(true);
            // ran is true only if the action runs before "Do" is raised: at that moment names
            // holds Name, Name, Diff and If, four entries.
            m.Do(() => ran = names.Count == 4);
            m.Many("X", "Y");
            Assert.True(ran);
            // Diff appears once (only for "b"), If once (only for true), and Many raises X then Y
            // in the order given.
            Assert.Equal(new[] { "Name", "Name", "Diff", "If", "Do", "X", "Y" }, names);
        }

        [Fact]
        public void TrackingMarksChangedUntilAccepted()
        {
            var provider = new NotifyBaseChanges();
            var dirty = new List<DirtyChangedEventArgs>();
            provider.DirtyChanged += (s, e) => dirty.Add(e);
            var m = new Model(null);
            m.Track(provider);
            m.Name = "a";
            Assert.True(provider.IsChanged);
            provider.AcceptChanges();
            // A second AcceptChanges with nothing changed raises no DirtyChanged, so only two
            // events are expected.
            provider.AcceptChanges();
            Assert.False(provider.IsChanged);
            Assert.Equal(new[] { "{Name Changed}", "{No Changes}" }, dirty.ConvertAll(e => e.ToString()));

            // With IsEnabled false the provider ignores further changes and stays clean.
            provider.IsEnabled = false;
            m.Name = "b";
            Assert.False(provider.IsChanged);

            var shared = new Model(null);
            // Track without a provider uses the shared NotifyBaseChanges.Default, which is
            // accepted afterwards so that no other test finds it dirty.
            shared.Track();
            shared.Name = "a";
            Assert.True(NotifyBaseChanges.Default.IsChanged);
            NotifyBaseChanges.Default.AcceptChanges();

            var none = new Model(null);
            // A null provider is only rejected at the first change, when the setter throws
            // ArgumentException.
            none.Track(null);
            Assert.Throws<ArgumentException>(() => none.Name = "a");
        }

        [Fact]
        public void CredentialsRoundTripThroughXmlWithoutThePassword()
        {
            // Runs once with machine encryption and once without; the flag must survive the round
            // trip.
            foreach (var machine in new[] { true, false })
            {
                var saved = new StoredCredentials(machine) { User = "admin", Password = "s3cret!" };
                // PreSerialize runs before serializing, and the next assertion checks that the
                // plain password is absent from the XML.
                saved.PreSerialize();
                var xml = new XmlSerializer(typeof(StoredCredentials));
                var text = new StringWriter();
                xml.Serialize(text, saved);
                Assert.DoesNotContain("s3cret!", text.ToString());

                var loaded = (StoredCredentials)xml.Deserialize(new StringReader(text.ToString()));
                // A freshly deserialized object is not yet decrypted; only OnDeserialize brings
                // back the password.
                Assert.False(loaded.Decrypted);
                loaded.OnDeserialize();
                Assert.Equal(("admin", "s3cret!", machine), (loaded.User, loaded.Password, loaded.MachineEncryption));
            }
        }

        [Fact]
        public void ViewModelsHoldTheirModelAndAppModelItsArguments()
        {
            var args = new[] { "--scan" };
            var m = new Model(args);
            // Assert.Same checks reference identity: the model keeps the very array passed in.
            Assert.Same(args, m.LaunchArgs);
            Assert.Same(m, new View(m).Model);
            Assert.Same(m, new ViewModelBase(m).Model);
        }
    }
}
