/*
 * Lets Quartz create jobs through Autofac: the factory returns a wrapper, and the wrapper resolves
 * the real job type in a new child lifetime scope on each run and disposes that scope when the run
 * ends.
 */
using Autofac;
using Quartz;
using Quartz.Spi;
using System;

namespace Velrania.Server.Service
{
    // JobFactory
    public class MyJobFactory : IJobFactory
    {
        private readonly ILifetimeScope _scope;

        public MyJobFactory(ILifetimeScope scope)
        {
            _scope = scope;
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            Type jobType = bundle.JobDetail.JobType;
            // Only the type is captured here; resolving is deferred to Execute so each run gets
            // its own dependencies.
            return new MyJobWrapper(_scope, jobType);
        }

        public void ReturnJob(IJob job)
        {
            // do nothing
        }
    }

    // JobWrapper
    public sealed class MyJobWrapper : IJob
    {
        private ILifetimeScope _scope;

        private Type _jobtype;

        public MyJobWrapper(ILifetimeScope scope, Type jobtype)
        {
            _scope = scope;
            _jobtype = jobtype;
        }

        void IJob.Execute(IJobExecutionContext context)
        {
            // Disposing the scope after the run also disposes the disposable components resolved
            // for that job.
            using (var jobScope = _scope.BeginLifetimeScope())
            {
                IJob job = (IJob)jobScope.Resolve(_jobtype);
                job.Execute(context);
            }
        }
    }
}
