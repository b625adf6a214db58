/*
 * Gives each derived service one repository, created lazily. Dispose releases it and clears the
 * field, so a later access to Repository opens a fresh one.
 */
using System;
using EVMETOR.ESHOP5.Infrastructure.Repositories;

namespace EVMETOR.ESHOP5.Application.Core
{
    /// <summary>
    /// 应用服务基类：持有数据仓储，首次使用时创建
    /// </summary>
    public abstract class BaseAppService : IDisposable
    {
        private EshopRepository _repository;

        protected EshopRepository Repository
        {
            get { return _repository ?? (_repository = new EshopRepository()); }
        }

        public void Dispose()
        {
            if (_repository != null)
            {
                _repository.Dispose();
                _repository = null;
            }
        }
    }
}
