using System;

namespace VMM65
{
/// <summary>
/// Task waits over the live vSphere connection: one PropertyCollector and one filter on the
/// task's info per wait (VsphereTaskWaiter destroys both).
/// </summary>
internal sealed class ServiceUtilVsphereTaskWaitOperations :
    IVsphereTaskWaitOperations
{
    private readonly ServiceUtil _service;

    internal ServiceUtilVsphereTaskWaitOperations(ServiceUtil service)
    {
        _service = service ?? throw new ArgumentNullException("service");
    }

    public Vim25Api.ManagedObjectReference CreateTaskCollector()
    {
        var connection = _service.GetSrvConnection();
        return connection.Service.CreatePropertyCollector(
            connection.ServiceContent.propertyCollector);
    }

    public Vim25Api.ManagedObjectReference CreateTaskFilter(
        Vim25Api.ManagedObjectReference collectorMor,
        Vim25Api.ManagedObjectReference taskMor)
    {
        var spec = new Vim25Api.PropertyFilterSpec
        {
            propSet = new[]
            {
                new Vim25Api.PropertySpec
                {
                    type = "Task",
                    pathSet = new[] { "info.state", "info.error" }
                }
            },
            objectSet = new[]
            {
                new Vim25Api.ObjectSpec { obj = taskMor, skip = false, skipSpecified = true }
            }
        };
        return _service.GetSrvConnection().Service.CreateFilter(collectorMor, spec, true);
    }

    public Vim25Api.UpdateSet WaitForTaskUpdate(
        Vim25Api.ManagedObjectReference collectorMor,
        string version,
        int maxWaitSeconds)
    {
        return _service.GetSrvConnection().Service.WaitForUpdatesEx(
            collectorMor,
            version,
            new Vim25Api.WaitOptions
            {
                maxWaitSeconds = maxWaitSeconds,
                maxWaitSecondsSpecified = true
            });
    }

    public Vim25Api.TaskInfo ReadTaskInfo(Vim25Api.ManagedObjectReference taskMor)
    {
        return _service.GetDynamicProperty(taskMor, "info") as Vim25Api.TaskInfo;
    }

    public void DestroyTaskFilter(Vim25Api.ManagedObjectReference filterMor)
    {
        _service.GetSrvConnection().Service.DestroyPropertyFilter(filterMor);
    }

    public void DestroyTaskCollector(Vim25Api.ManagedObjectReference collectorMor)
    {
        _service.GetSrvConnection().Service.DestroyPropertyCollector(collectorMor);
    }
}
}
