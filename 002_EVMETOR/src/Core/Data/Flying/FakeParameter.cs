/*
 * A plain DbParameter that just stores what is set on it. It carries name and value pairs to
 * DbSession, which rebuilds them as provider parameters.
 */
using System.Data;
using System.Data.Common;

namespace EVMETOR.Core.Data.Flying
{
    /// <summary>
    /// 与数据库驱动无关的命令参数（名称可带或不带 @），执行时转成驱动的参数
    /// </summary>
    public class FakeParameter : DbParameter
    {
        public FakeParameter(string name, object value)
        {
            this.ParameterName = name;
            this.Value = value;
            // Direction is set to Input, but DbSession copies only the name and value, so the
            // other properties have no effect on the command.
            this.Direction = ParameterDirection.Input;
        }

        public override DbType DbType { get; set; }

        public override ParameterDirection Direction { get; set; }

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value { get; set; }

        public override void ResetDbType()
        {
            this.DbType = DbType.Object;
        }
    }
}
