using System;
using System.Runtime.InteropServices;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // HashText.SK and Base64.SK: text in, text or an error value out.
    [Collection("NativeEngine")]
    public class DataFunctionsTextTests
    {
        [Fact]
        public void HashTextReadsHexInputAndRejectsAnOddDigit()
        {
            Load();
            // "616263" is the hex of "abc"; its SHA-256 is the well-known test vector.
            var code = DataFunctions.HashText("616263", "SHA256", "Hex", "Hex", out var textPtr, out var length, out _, out _, out var status);
            Assert.Equal(ErrorCode.Success, code);
            Assert.Equal(0, status);
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Marshal.PtrToStringUni(textPtr, length));

            DataFunctions.HashText("61626", "SHA256", "Hex", "Hex", out _, out length, out _, out _, out status);
            Assert.Equal(-136005, status);
            Assert.Equal(0, length);
        }

        [Fact]
        public void Base64DecodeOfNoBase64GivesValueErrorAndStatus()
        {
            Load();
            using (var result = new ExpressionValue())
            {
                DataFunctions.Base64Convert(IntPtr.Zero, "not base64!", 0, result.Address);
                Assert.Equal(ErrorType.Value, ErrorTypeMethods.ToErrorType(Cells(result)[0, 0]));
                Assert.True(Reported(139001));

                DataFunctions.Base64Convert(IntPtr.Zero, "Grüße", 1, result.Address);
                DataFunctions.Base64Convert(IntPtr.Zero, (string)Cells(result)[0, 0], 0, result.Address);
                Assert.Equal("Grüße", Cells(result)[0, 0]);
            }
        }
    }
}
