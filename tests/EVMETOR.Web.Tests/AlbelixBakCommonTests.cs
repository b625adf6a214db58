/*
 * Seeds a small class tree and three items with run-unique codes. It then checks the class-tree
 * endpoint at root and child level, and the item picker with and without a class filter.
 */
using System.Linq;
using Xunit;

namespace EVMETOR.Web.Tests
{
    /// <summary>
    /// A8 BakCommon：商品类别树与商品选择器
    /// </summary>
    [Collection("Albelix")]
    public class AlbelixBakCommonTests : AlbelixTest
    {
        [Fact]
        public void A8_the_class_tree_and_the_item_picker()
        {
            // Every code carries U so runs never collide. child is root + "01", so it shares
            // root's prefix, which the picker's class filter relies on.
            string root = "C8" + U, child = root + "01", blank = "D8" + U, text = "E8" + U;
            // Four classes: a root with a NULL parent, a child under it, one whose parent is a
            // single space, and one whose parent is the text 'NULL'.
            Exec("INSERT INTO t_bd_item_cls (item_clsno, item_clsname, cls_parent) VALUES (@p0, N'蛋糕', NULL), (@p1, N'慕斯', @p0), (@p2, N'面包', ' '), (@p3, N'饼干', 'NULL')", root, child, blank, text);
            SignIn("B8" + U);

            var roots = PostOk("BakCommon/QueryItemClasses", new { pid = "" });
            // Roots from other runs may also be returned, so the test picks its own by Key instead
            // of counting.
            var mine = roots.Single(c => (string)c["Key"] == root);
            Assert.Equal("[" + root + "]蛋糕", (string)mine["Value"]);
            Assert.False((bool)mine["isLeaf"]);
            Assert.DoesNotContain(roots, c => (string)c["Key"] == child);
            // 父类别为空白或文字 NULL 的也是根，可展开
            Assert.False((bool)roots.Single(c => (string)c["Key"] == blank)["isLeaf"]);
            Assert.False((bool)roots.Single(c => (string)c["Key"] == text)["isLeaf"]);

            // With pid set, only direct children come back; this root has exactly one.
            var children = PostOk("BakCommon/QueryItemClasses", new { pid = root });
            Assert.Equal("[" + child + "]慕斯", (string)children.Single()["Value"]);

            // 选择器：类别按编码前缀含下级类别，关键字再筛
            Item(root + "A", "奶油蛋糕", 50m, child);
            Item(root + "B", "水果蛋糕", 60m, child);
            // This item's class Q8+U lies outside root's prefix. Its name still contains "奶油", so
            // only the class filter can exclude it.
            Item("Q8" + U, "奶油面包", 8m, "Q8" + U);
            var data = PostOk("BakCommon/LoadSelectItems", new { id = root, itemInfo = "奶油", pagesize = 10, pageindex = 1 });
            // Both root+"A" and root+"B" sit in child, under root's prefix. The keyword "奶油" then
            // leaves one: 2 → 1.
            Assert.Equal(1, (int)data["totalRecords"]);
            var item = data["data"].Single();
            Assert.Equal(root + "A", (string)item["item_no"]);
            Assert.Equal(50m, (decimal)item["price"]);

            // 不带类别 id：不按类别筛
            var any = PostOk("BakCommon/LoadSelectItems", new { itemInfo = root, pagesize = 10, pageindex = 1 });
            // No item name contains root, so both matches come through the item number: root+"A"
            // and root+"B" give 2.
            Assert.Equal(2, (int)any["totalRecords"]);
        }
    }
}
