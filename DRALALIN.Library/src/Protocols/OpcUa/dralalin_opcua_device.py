"""OPC UA Server Device worker, started by OpcUaDeviceWorker with "python -u <this file>".

It serves the nodes and methods of an OpcUaDeviceDefinition with asyncua's Server. Requests come
one JSON object a line on stdin: {"id", "operation", "params"}. Each gets one reply line on stdout:
{"id", "success": true, "result"} or {"id", "success": false, "code", "message"}. Lines that carry
"event" report what OPC UA clients did (monitoring, writes, reads, method calls).
Operations: start {endpoint, definition}, get, set {nodeId, value}, probe {endpoint}, stop.
"""
import asyncio
import json
import math
import shutil
import sys
import tempfile
import threading
from importlib import metadata
from pathlib import Path

import asyncua
from asyncua import Client, Server, ua, uamethod
from asyncua.common.callback import CallbackType

SDK_VERSION = "2.0.1"
TYPES = {"Boolean": ua.VariantType.Boolean, "Int32": ua.VariantType.Int32,
         "Double": ua.VariantType.Double, "String": ua.VariantType.String}
POLICIES = {"None": ua.SecurityPolicyType.NoSecurity,
            "Basic256Sha256_Sign": ua.SecurityPolicyType.Basic256Sha256_Sign,
            "Basic256Sha256_SignAndEncrypt": ua.SecurityPolicyType.Basic256Sha256_SignAndEncrypt}
DEVICE_ID = "ns=2;s=Soldebex_device"


class DeviceError(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code = code


def emit(value):
    sys.stdout.write(json.dumps(value, ensure_ascii=False, separators=(",", ":")) + "\n")
    sys.stdout.flush()


def sdk_version():
    try:
        return metadata.version("asyncua")
    except metadata.PackageNotFoundError:
        return getattr(asyncua, "__version__", "unknown")


def node_value(data_type, value):
    """A JSON number such as 5 is stored in a Double node as 5.0; OpcUaDeviceDefinition.ValidateValue
    has checked the value before start and set."""
    return float(value) if data_type == "Double" else value


class Device:
    def __init__(self):
        self.server = None
        self.endpoint = None
        self.definition = None
        self.nodes = {}
        self.trust_dir = None
        self.write_count = 0
        self.method_count = 0
        self.method_results = {}

    async def start(self, params):
        if self.server is not None:
            raise DeviceError("OPC_UA_DEVICE_ALREADY_STARTED", "The device server is already running.")
        if sdk_version() != SDK_VERSION:
            raise DeviceError("OPC_UA_SDK_UNAVAILABLE", f"asyncua {SDK_VERSION} is required; found {sdk_version()}.")
        definition = params["definition"]
        self.endpoint, self.definition = params["endpoint"], definition
        self.nodes = {node["nodeId"]: node for node in definition["nodes"]}
        server = Server()
        await server.init()
        server.set_endpoint(self.endpoint)
        server.set_server_name("DRALALIN OPC UA device")
        policy = definition.get("securityPolicy", "None")
        server.set_security_policy([POLICIES[policy]])
        if policy != "None":
            from asyncua.crypto.truststore import TrustStore
            from asyncua.crypto.validator import CertificateValidator, CertificateValidatorOptions
            await server.load_certificate(definition["certificatePath"])
            await server.load_private_key(definition["privateKeyPath"])
            # TrustStore scans folders, so the explicit list is copied into a folder of its own.
            self.trust_dir = tempfile.mkdtemp(prefix="dralalin-opcua-trust-")
            for index, path in enumerate(definition["trustedClientCertificates"]):
                shutil.copyfile(path, Path(self.trust_dir, f"client{index}{Path(path).suffix or '.der'}"))
            store = TrustStore([Path(self.trust_dir)], [])
            await store.load()
            server.set_certificate_validator(CertificateValidator(
                CertificateValidatorOptions.TRUSTED_VALIDATION | CertificateValidatorOptions.PEER_CLIENT, store))
        index = await server.register_namespace(definition["namespaceUri"])
        if index != 2:
            raise DeviceError("OPC_UA_NAMESPACE_INVALID", f"Device namespace got index {index}, not 2.")
        device = await server.nodes.objects.add_object(DEVICE_ID, f"{index}:Soldebex_device")
        for node in definition["nodes"]:
            variable = await device.add_variable(node["nodeId"], f"{index}:{node['browseName']}",
                                                 node_value(node["dataType"], node["value"]), varianttype=TYPES[node["dataType"]])
            if node.get("writable"):
                await variable.set_writable()
        for method in definition.get("methods", []):
            await device.add_method(method["nodeId"], f"{index}:{method['browseName']}", uamethod(self.method_handler(method)),
                                    [ua.VariantType.String, ua.VariantType.Double], [ua.VariantType.Double])
        server.subscribe_server_callback(CallbackType.ItemSubscriptionCreated, self.on_monitoring)
        server.subscribe_server_callback(CallbackType.PostWrite, self.on_write)
        server.subscribe_server_callback(CallbackType.PostRead, self.on_read)
        try:
            await server.start()
        except OSError as error:
            raise DeviceError("OPC_UA_DEVICE_START_FAILED", f"Cannot serve {self.endpoint}: {error}") from error
        self.server = server
        return {"endpoint": self.endpoint, "sdk": "asyncua", "sdkVersion": SDK_VERSION, "securityPolicy": policy}

    def method_handler(self, method):
        target = ua.NodeId.from_string(method["targetNodeId"])

        async def handler(parent, request_id, value):
            # A request ID runs once; a repeated call returns the first result and executes nothing.
            key = (method["nodeId"], request_id)
            if key in self.method_results:
                self.emit_call(method, request_id, value, self.method_results[key], True)
                return self.method_results[key]
            if not isinstance(request_id, str) or not request_id or not isinstance(value, float) or not math.isfinite(value):
                raise ua.UaStatusCodeError(ua.StatusCodes.BadInvalidArgument)
            before = (await self.server.read_attribute_value(target)).Value.Value
            after = value if method["operation"] == "SetOnce" else before + value
            await self.server.write_attribute_value(target, ua.DataValue(ua.Variant(after, ua.VariantType.Double)))
            self.method_count += 1
            self.method_results[key] = after
            self.emit_call(method, request_id, value, after, False)
            return after
        return handler

    def emit_call(self, method, request_id, value, after, duplicate):
        emit({"event": "OPCUA_CLIENT_CALL", "nodeId": method["nodeId"], "targetNodeId": method["targetNodeId"],
              "operation": method["operation"], "requestId": request_id, "value": value, "after": after,
              "duplicate": duplicate, "executionCount": self.method_count})

    async def on_monitoring(self, event, dispatcher):
        for item in event.request_params.ItemsToCreate:
            node_id = item.ItemToMonitor.NodeId.to_string()
            if node_id in self.nodes:
                emit({"event": "OPCUA_CLIENT_MONITORING_READY", "nodeId": node_id})

    async def on_write(self, event, dispatcher):
        for item, status in zip(event.request_params.NodesToWrite, event.response_params):
            node_id = item.NodeId.to_string()
            if node_id in self.nodes and item.AttributeId == ua.AttributeIds.Value and status.is_good():
                self.write_count += 1
                emit({"event": "OPCUA_CLIENT_WRITE", "nodeId": node_id, "after": await self.read(node_id),
                      "executionCount": self.write_count})

    async def on_read(self, event, dispatcher):
        for item, result in zip(event.request_params.NodesToRead, event.response_params):
            node_id = item.NodeId.to_string()
            if node_id in self.nodes and item.AttributeId == ua.AttributeIds.Value and result.StatusCode.is_good():
                emit({"event": "OPCUA_CLIENT_READ", "nodeId": node_id, "value": result.Value.Value})

    async def read(self, node_id):
        return (await self.server.read_attribute_value(ua.NodeId.from_string(node_id))).Value.Value

    def running(self):
        if self.server is None:
            raise DeviceError("NOT_CONNECTED", "The device server is not running.")

    async def get(self, params):
        self.running()
        return {"endpoint": self.endpoint, "nodes": {node_id: await self.read(node_id) for node_id in self.nodes},
                "writeExecutionCount": self.write_count, "methodExecutionCount": self.method_count}

    async def set(self, params):
        # A device-side change: it reaches subscribed clients but is not a client write.
        self.running()
        node = self.nodes.get(params.get("nodeId"))
        if node is None:
            raise DeviceError("OPC_UA_NODE_UNKNOWN", "Node is not declared by the device.")
        value = node_value(node["dataType"], params.get("value"))
        await self.server.write_attribute_value(ua.NodeId.from_string(node["nodeId"]),
                                                ua.DataValue(ua.Variant(value, TYPES[node["dataType"]])))
        return {"nodeId": node["nodeId"], "value": await self.read(node["nodeId"])}

    async def probe(self, params):
        """Acts as an OPC UA client: writes 42 to a method's target, runs the method twice under one
        request ID and reads the target back. A correct device ends at 43 with one write and one
        method execution."""
        self.running()
        if not self.definition.get("methods"):
            raise DeviceError("OPC_UA_PROBE_UNSUPPORTED", "The probe needs a device method.")
        method = self.definition["methods"][0]
        argument = 1.0 if method["operation"] == "IncrementOnce" else 43.0
        async with Client(url=params.get("endpoint") or self.endpoint, timeout=5) as client:
            target = client.get_node(method["targetNodeId"])
            await target.write_value(ua.DataValue(ua.Variant(42.0, ua.VariantType.Double)))
            device = client.get_node(DEVICE_ID)
            await device.call_method(client.get_node(method["nodeId"]), "Soldebex_probe", argument)
            await device.call_method(client.get_node(method["nodeId"]), "Soldebex_probe", argument)
            await target.read_value()
        return await self.get(params)

    async def stop(self, params=None):
        server, self.server = self.server, None
        if server is not None:
            await server.stop()
        if self.trust_dir is not None:
            shutil.rmtree(self.trust_dir, ignore_errors=True)
            self.trust_dir = None
        return {"stopped": True}


async def handle(device, line, stopped):
    request_id = None
    try:
        request = json.loads(line)
        request_id = request.get("id")
        operation = request.get("operation")
        params = request.get("params") or {}
        if operation not in ("start", "get", "set", "probe", "stop"):
            raise DeviceError("OPC_UA_OPERATION_UNSUPPORTED", f"Unknown device operation '{operation}'.")
        result = await getattr(device, operation)(params)
        emit({"id": request_id, "success": True, "result": result})
        if operation == "stop":
            stopped.set()
    except DeviceError as error:
        emit({"id": request_id, "success": False, "code": error.code, "message": str(error)})
    except (KeyError, TypeError, ValueError) as error:
        emit({"id": request_id, "success": False, "code": "OPC_UA_REQUEST_INVALID", "message": f"Invalid device request: {error!r}"})
    except Exception as error:
        emit({"id": request_id, "success": False, "code": "OPC_UA_WORKER_FAILED", "message": f"{type(error).__name__}: {error}"})


async def main():
    # Requests run one after another; the C# side awaits each reply before it sends the next.
    device, stopped = Device(), asyncio.Event()
    loop, lines = asyncio.get_running_loop(), asyncio.Queue()

    def read_stdin():
        # A daemon thread, so a blocked read never holds the process open after "stop".
        for line in sys.stdin:
            loop.call_soon_threadsafe(lines.put_nowait, line)
        loop.call_soon_threadsafe(lines.put_nowait, "")
    threading.Thread(target=read_stdin, daemon=True).start()
    while not stopped.is_set():
        line = await lines.get()
        if not line:
            break
        if line.strip():
            await handle(device, line, stopped)
    await device.stop()


if __name__ == "__main__":
    asyncio.run(main())
