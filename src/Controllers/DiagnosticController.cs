/*
 * Serves an HTTP GET endpoint that gathers the status records of detection units, detectors and
 * traffic light controllers from a task status service and returns them as JSON. The service is
 * looked up by name in the constructor. Each asset type is read separately, so a failure for one
 * type is logged and the records of the other types are still returned.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Tasks;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Controllers
{
    public class DiagnosticController : HostedControllerBase
    {
        private readonly IJsonSerializer jsonSerializer;
        private readonly TaskStatus taskStatus;
        public DiagnosticController(IJsonSerializer jsonSerializer, IDependencyResolver dependencyResolver)
        {
            this.jsonSerializer = jsonSerializer;
            // The resolver is asked for an IHostedService registered under the full type name of
            // TaskStatus, and the result is cast to TaskStatus; the cast throws if the registered
            // service is of another type.
            taskStatus = (TaskStatus) dependencyResolver.Resolve<IHostedService>(typeof(TaskStatus).FullName);
        }

        [HttpGet]
        [Route("api/getDiagnosticStatus")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(List<TLCAlignmentData>), StatusCodes.Status200OK)]
        [EnableCors("allowAny")]
        public ActionResult<List<TLCAlignmentData>> GetDiagnosticStatus()
        {
            var assetStatusList = new List<StatusData>();
            // The order of this array sets the order of records in the response: detection units
            // first, then detectors, then controllers.
            var assetTypeList = new[] {AssetType.DetectionUnit, AssetType.Detector, AssetType.AssetTypeTrafficLightController};

            foreach (var assetType in assetTypeList)
            {
                // Errors are caught per asset type, so a failing type leaves a partial list
                // instead of failing the whole request.
                try
                {
                    assetStatusList.AddRange(taskStatus.GetDataByType(assetType));
                }
                catch (Exception e)
                {
                    Logger.Error($"Error on reading diagnostic status {assetType}", e);
                }
            }

            // The body is the unindented JSON text that the serializer builds from the StatusData
            // records.
            return Ok(jsonSerializer.Serialize(assetStatusList, JsonFormat.Unindented));
        }
    }
}
