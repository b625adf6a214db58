// One test a Food job (F1-F16 of DESIGN.md), each through the Web API pipeline on rows it inserts.
using System;
using System.Linq;
using Xunit;
using static EVMETOR.Web.Tests.FoodApp;

namespace EVMETOR.Web.Tests
{
    [Collection("Food")]
    public class FoodJobTests
    {
        public FoodJobTests()
        {
            EnsureMerchants();
        }

        [Fact]
        public void F01_ShopCheckAnswersOpenShop()
        {
            Sql("EVMETOR_MST", "INSERT INTO BD_Shop VALUES (@p0, N'一号店', '1')", "S101");
            Assert.Equal("0", (string)Call("Shop/ShopCheck" + Query(MST, "S101"), new { })["Data"]);
        }

        [Fact]
        public void F02_ShopName()
        {
            Sql("EVMETOR_MST", "INSERT INTO BD_Shop VALUES (@p0, N'二号店', '1')", "S102");
            Assert.Equal("二号店", (string)Call("Shop/Name/S102" + Query(MST, "S102"))["Data"]);
        }

        [Fact]
        public void F03_PayConfig()
        {
            Sql("EVMETOR_MST", "INSERT INTO BD_Shop VALUES (@p0, N'三号店', '1')", "S103");
            MstParam("S103", "ScanCodePayWay", "2");
            MstParam("S103", "EvmetorPayMerchantCode", "PAY103");
            var data = Call("Config/PayConfig" + Query(MST, "S103"))["Data"];
            Assert.Equal("2", (string)data["ScanCodePayWay"]);
            Assert.Equal("PAY103", (string)data["EvmetorPayMerchantCode"]);
            Assert.Equal("1", (string)data["ShopMode"]);
            Assert.Equal("18090", (string)data["Port"]);
            Assert.True((bool)data["VersionCheck"]);
            Assert.True((bool)data["EnableEvmetorPay"]);
        }
    }
}
