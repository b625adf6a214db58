/*
 * Seeds one unapproved change sheet and calls the gated DeleteSheet twice: first with no operator
 * in the session, then with an operator whose last online check is two minutes old. It asserts the
 * refusal flags from each call and that the sheet row survives both.
 */
using System;
using Xunit;

namespace EVMETOR.Web.Tests
{
    /// <summary>
    /// A11 许可门 EvmetorAuthorize（BaseController 上）：受控动作（此处 DeleteSheet）无登录被拒；
    /// 登录超过一分钟后向许可服务刷新在线状态，本机无许可服务，被拒。被拒的动作不执行。
    /// </summary>
    [Collection("Albelix")]
    public class AlbelixLicenceGateTests : AlbelixTest
    {
        [Fact]
        public void A11_the_licence_gate_refuses_a_gated_action()
        {
            string sheetNo = "RLGATE" + U;
            Exec("INSERT INTO t_bd_item_replace_master (sheet_no, oper_id, oper_date, approve_flag) VALUES (@p0, @p1, @p2, '0')", sheetNo, OperId, DateTime.Now);

            // No SignIn has run, and Dispose cleared HttpContext.Current, so there is no "Gvar"
            // session value.
            var noOperator = Post("YuanLiaoChange/DeleteSheet", new { sheet_no = sheetNo });
            Assert.True((bool)noOperator["lockFailed"]);
            Assert.True((bool)noOperator["isLoseGvar"]);

            var session = SignIn("L11" + U);
            // Two minutes is past the one-minute window, so the gate must contact the licence
            // service.
            session["doOnlineTime"] = DateTime.Now.AddMinutes(-2);
            var noLicence = Post("YuanLiaoChange/DeleteSheet", new { sheet_no = sheetNo });
            Assert.True((bool)noLicence["lockFailed"]);
            Assert.False((bool)noLicence["isLoseGvar"]);
            Assert.StartsWith("请求许可服务异常", (string)noLicence["message"]);

            // The row is still there, so neither refused call reached the delete.
            Assert.Equal(sheetNo, Scalar("SELECT sheet_no FROM t_bd_item_replace_master WHERE sheet_no = @p0", sheetNo));
        }
    }
}
