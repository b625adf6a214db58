/*
 * Copies public readable properties onto a new or given object by exact, case-sensitive name, but
 * only when the destination property is writable and its type accepts the source type. No
 * conversion is done, so an int is never copied into a long or string property.
 */
namespace EVMETOR.ESHOP5.AutoMapper
{
    /// <summary>
    /// 对象映射：按同名且类型可赋值的公共属性复制
    /// </summary>
    public static class AutoMapperHelper
    {
        public static TDestination MapTo<TDestination>(object source) where TDestination : new()
        {
            var destination = new TDestination();
            CopyProperties(source, destination);
            return destination;
        }

        public static TDestination MapTo<TSource, TDestination>(TSource source, TDestination destination)
        {
            CopyProperties(source, destination);
            return destination;
        }

        private static void CopyProperties(object source, object destination)
        {
            // A null source leaves the destination as it was, so MapTo returns a
            // default-constructed object.
            if (source == null)
                return;
            foreach (var sp in source.GetType().GetProperties())
            {
                var dp = destination.GetType().GetProperty(sp.Name);
                if (sp.CanRead && dp != null && dp.CanWrite && dp.PropertyType.IsAssignableFrom(sp.PropertyType))
                {
                    dp.SetValue(destination, sp.GetValue(source, null), null);
                }
            }
        }
    }
}
