/*
 * Tests the MelteNix messaging layer by packaging request and response envelopes with a key,
 * reading them back, and checking which parts stay readable and which are encrypted. A
 * reflection-driven test finds every concrete IStreamable type in the assembly, fills its
 * protobuf-marked members with sample values, writes two instances into one stream and reads them
 * back in order. ProtoMembers, TypeOf, Get and Set let that test treat fields and properties
 * alike, and SampleValue picks a value from the member type and the message index. Other tests
 * round-trip DataTable payloads through several message classes and check the shared default key
 * and token.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BaseLibrary;
using MelteNix;
using ProtoBuf;
using Xunit;

namespace Backend.Tests
{
    public class MelteNixTests
    {
        /// <summary>
        /// Claims the EchoRequest type but adds no stream support, so PackageRequest has nothing it
        /// can write for the body.
        /// </summary>
        class NotStreamableRequest : APIRequestObject
        {
            public override APIRequestType RequestType => APIRequestType.EchoRequest;
        }

        /// <summary>
        /// Decodes the whole buffer as UTF-8 and searches it, so a false result means the plaintext
        /// does not appear verbatim anywhere in the packaged bytes.
        /// </summary>
        static bool Contains(byte[] data, string text)
        {
            return Encoding.UTF8.GetString(data).Contains(text);
        }

        [Fact]
        public void RequestEnvelopeKeepsTokenAndIVInClearAndEncryptsTypeAndBody()
        {
            var token = Guid.NewGuid();
            var key = Utilities.NewKey();
            var sent = new APIRequestMessage { Token = token, Key = key, RequestObject = new EchoRequest { textToEcho = "ping-pong" } };
            sent.PackageRequest();
            Assert.False(Contains(sent.RequestData, "ping-pong"));

            // Token and IV are compared after LoadFromByteArray but before DecryptData, which
            // shows both can be read without the key.
            var received = new APIRequestMessage();
            received.LoadFromByteArray(sent.RequestData);
            Assert.Equal(token, received.Token);
            Assert.Equal(sent.IV, received.IV);
            received.DecryptData(key);

            // After decryption the body starts with the request type as a 32-bit integer, and the
            // request object then loads the rest of the same stream.
            var body = new MemoryStream(received.RequestData);
            Assert.Equal(APIRequestType.EchoRequest, (APIRequestType)body.ReadInt32Stream());
            var echo = new EchoRequest();
            echo.LoadFromStream(body);
            Assert.Equal("ping-pong", echo.textToEcho);
        }

        [Fact]
        public void RequestThatIsNotStreamableIsRefused()
        {
            var message = new APIRequestMessage { Key = Utilities.NewKey(), RequestObject = new NotStreamableRequest() };
            // The refusal surfaces as an InvalidDataException thrown by PackageRequest itself.
            Assert.Throws<InvalidDataException>(() => message.PackageRequest());
        }

        [Fact]
        public void ResponseEnvelopeCarriesCodeAndBodyEncrypted()
        {
            var key = Utilities.NewKey();
            var sent = new APIResponseMessage { Key = key, ResponseObject = new CheckUserResponse { ResponseCode = APIResponseCode.Failed, status = "NOTFOUND-XYZ" } };
            sent.PackageResponse();
            Assert.False(Contains(sent.ResponseData, "NOTFOUND-XYZ"));

            var answer = new CheckUserResponse();
            // The receiver supplies a fresh response object as ResponseObject, and UnpackResponse
            // decrypts with the same key and fills both the response code and the body fields.
            new APIResponseMessage { Key = key, ResponseObject = answer }.UnpackResponse(sent.ResponseData);
            Assert.Equal(APIResponseCode.Failed, answer.ResponseCode);
            Assert.Equal("NOTFOUND-XYZ", answer.status);

            // The default key is used on both sides when none is set.
            var plain = new APIResponseMessage { ResponseObject = new EchoResponse { ResponseCode = APIResponseCode.Ok, textEchoed = "x" } };
            plain.PackageResponse();
            var echo = new EchoResponse();
            new APIResponseMessage { ResponseObject = echo }.UnpackResponse(plain.ResponseData);
            Assert.Equal(APIResponseCode.Ok, echo.ResponseCode);
            Assert.Equal("x", echo.textEchoed);
        }

        /// <summary>
        /// Takes only members declared on the type itself, public or not, that carry
        /// ProtoMemberAttribute, so members inherited from a base class are neither filled nor
        /// compared.
        /// </summary>
        static MemberInfo[] ProtoMembers(Type type)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            return type.GetFields(all).Cast<MemberInfo>().Concat(type.GetProperties(all))
                .Where(member => member.GetCustomAttribute<ProtoMemberAttribute>() != null).ToArray();
        }

        static Type TypeOf(MemberInfo member)
        {
            // Every member passed here comes from ProtoMembers, so anything that is not a field is
            // treated as a property.
            return member is FieldInfo field ? field.FieldType : ((PropertyInfo)member).PropertyType;
        }

        static object Get(MemberInfo member, object target)
        {
            return member is FieldInfo field ? field.GetValue(target) : ((PropertyInfo)member).GetValue(target);
        }

        static void Set(MemberInfo member, object target, object value)
        {
            if (member is FieldInfo field) field.SetValue(target, value);
            else ((PropertyInfo)member).SetValue(target, value);
        }

        /// <summary>
        /// n tells apart the two messages written for each type, e.g. n = 2 gives "value 2", bytes
        /// {2, 200} and 2.25m, while bool is true for both. Any other type returns null, and the
        /// member is then left at its default on both sides.
        /// </summary>
        static object SampleValue(Type type, int n)
        {
            if (type == typeof(string)) return "value " + n;
            if (type == typeof(bool)) return true;
            if (type == typeof(byte[])) return new byte[] { (byte)n, 200 };
            if (type == typeof(decimal)) return n + 0.25m;
            if (type == typeof(DateTime)) return new DateTime(2026, 1, n, 8, 0, 0);
            // Picks the declared enum value at position n, which is position 1 or 2 for the two
            // messages.
            if (type.IsEnum) return Enum.GetValues(type).GetValue(n);
            return null;
        }

        [Fact]
        public void EveryMessageClassSavesAndLoadsItself()
        {
            var types = typeof(APIRequestMessage).Assembly.GetTypes()
                .Where(type => typeof(IStreamable).IsAssignableFrom(type) && !type.IsAbstract).ToList();
            // Confirms the reflection scan actually found the message classes; more than 45
            // concrete IStreamable types are expected.
            Assert.True(types.Count > 45);

            foreach (var type in types)
            {
                var stream = new MemoryStream();
                // ToList runs the Select at once, so messages 1 and 2 are both written to the
                // stream in that order before it is rewound.
                var sent = new[] { 1, 2 }.Select(n =>
                {
                    var message = (IStreamable)Activator.CreateInstance(type);
                    foreach (var member in ProtoMembers(type))
                    {
                        var value = SampleValue(TypeOf(member), n);
                        if (value != null) Set(member, message, value);
                    }
                    message.SaveToStream(stream);
                    return message;
                }).ToList();

                // Two messages in one stream: each load takes its own length-prefixed part only.
                stream.Position = 0;
                foreach (var original in sent)
                {
                    var loaded = (IStreamable)Activator.CreateInstance(type);
                    loaded.LoadFromStream(stream);
                    foreach (var member in ProtoMembers(type))
                    {
                        // Each loaded member must equal the member of the message written at the
                        // same position; for byte[] members Assert.Equal compares contents.
                        Assert.Equal(Get(member, original), Get(member, loaded));
                    }
                }
                // Position reaching Length shows that the two loads used up exactly the bytes that
                // were written, with none left over.
                Assert.Equal(stream.Length, stream.Position);
            }
        }

        /// <summary>
        /// Saves the message, rewinds the stream, and loads the bytes into a new instance of the
        /// same type, which is returned.
        /// </summary>
        static T RoundTrip<T>(T message) where T : IStreamable, new()
        {
            var stream = new MemoryStream();
            message.SaveToStream(stream);
            stream.Position = 0;
            var loaded = new T();
            loaded.LoadFromStream(stream);
            return loaded;
        }

        [Fact]
        public void TablePayloadsTravelWithTheirMessages()
        {
            var table = new DataTable("Sample");
            table.Columns.Add("EFIN");
            table.Columns.Add("COUNT", typeof(int));
            table.Rows.Add("123456", 3);
            table.Rows.Add("654321", DBNull.Value);
            // Checks that the int column type survives, that values stay in their rows, and that a
            // DBNull cell comes back as DBNull.
            Action<DataTable> check = loaded =>
            {
                Assert.Equal(2, loaded.Rows.Count);
                Assert.Equal(typeof(int), loaded.Columns["COUNT"].DataType);
                Assert.Equal(3, loaded.Rows[0]["COUNT"]);
                Assert.Equal("654321", loaded.Rows[1]["EFIN"]);
                Assert.Equal(DBNull.Value, loaded.Rows[1]["COUNT"]);
            };

            var enroll = new UpdateBankEnrollRequest();
            enroll.SerializeTable(table);
            check(RoundTrip(enroll).DeserializeTable());
            var bankInfo = new GetBankInfoResponse();
            bankInfo.SerializeTable(table);
            check(RoundTrip(bankInfo).DeserializeTable());
            var messages = new MessagesResponse();
            messages.SerializeTable(table);
            check(RoundTrip(messages).DeserializeTable());
            var verify = new VerifyAcksRequest();
            verify.SerializeTable(table);
            check(RoundTrip(verify).DeserializeTable());
            var product = new BankProductRequest();
            product.SerializeTable(table);
            check(RoundTrip(product).DeserializeTable());
            var counts = new GetAckCountResponse();
            // GetAckCountResponse uses Serialize and Deserialize instead of the Table-named
            // methods.
            counts.Serialize(table);
            check(RoundTrip(counts).Deserialize());
            var acks = new GetAcksResponse();
            // GetAcksResponse takes the target field by ref, so one message can hold several
            // tables such as RB_Table and HistoryTable.
            acks.SerializeTable(table, ref acks.RB_Table);
            var loadedAcks = RoundTrip(acks);
            check(loadedAcks.DeserializeTable(loadedAcks.RB_Table));

            // A table that was never sent reads as empty where the class says so.
            Assert.Equal(0, loadedAcks.DeserializeTable(loadedAcks.HistoryTable).Rows.Count);
            Assert.Equal(0, RoundTrip(new GetBankInfoResponse()).DeserializeTable().Rows.Count);
            Assert.Equal(0, RoundTrip(new BankProductRequest()).DeserializeTable().Rows.Count);
        }

        [Fact]
        public void SharedConstantsGiveTheDefaultKeyAndToken()
        {
            Assert.Equal(new byte[32], SharedConstants.DefaultPublicKey);
            Assert.Equal(Guid.Empty, SharedConstants.DefaultPublicToken);
            Assert.Same(SharedConstants.Instance, SharedConstants.Instance);
            Assert.Equal(SharedConstants.DefaultPublicKey, SharedConstants.Instance.AppKey);
            Assert.Equal(SharedConstants.DefaultPublicToken, SharedConstants.Instance.AppToken);
        }
    }
}
