# Stand-in for the Python package asyncua 2.0.1, which cannot be installed here. It is NOT an OPC UA
# stack: no OPC UA binary protocol, sessions, subscriptions or security. It offers only the members
# the DRALALIN OPC UA device worker calls. Server keeps its nodes and values in memory and, once
# started, holds a plain TCP listener on the endpoint port so the port is really taken. Client only
# reaches a Server running in the same process (found by endpoint port and path, after a TCP connect
# to its listener); its writes, reads and method calls go through the same checks and callbacks a
# client session would (writable flag, data type, PostWrite/PostRead). The asyncua.crypto modules
# are absent, so secure endpoints fail to start.
import asyncio
import inspect
from enum import Enum
from types import SimpleNamespace
from urllib.parse import urlparse

from .common.callback import CallbackType

__version__ = "2.0.1"


class ua:
    class VariantType(Enum):
        Boolean = 1
        Int32 = 6
        Int64 = 8
        Double = 11
        String = 12

    class SecurityPolicyType(Enum):
        NoSecurity = 0
        Basic256Sha256_Sign = 5
        Basic256Sha256_SignAndEncrypt = 6

    class AttributeIds:
        Value = 13

    class StatusCodes:
        BadInternalError = 0x80020000
        BadNodeIdUnknown = 0x80340000
        BadTypeMismatch = 0x80740000
        BadUserAccessDenied = 0x801F0000
        BadInvalidArgument = 0x80AB0000

    class StatusCode:
        def __init__(self, value=0):
            self.value = value

        def is_good(self):
            return self.value == 0

    class UaStatusCodeError(Exception):
        def __init__(self, code):
            super().__init__(hex(code))
            self.code = code

    class NodeId:
        def __init__(self, identifier, namespace=0):
            self.Identifier, self.NamespaceIndex = identifier, namespace

        @staticmethod
        def from_string(text):
            if isinstance(text, ua.NodeId):
                return text
            parts = dict(part.split("=", 1) for part in text.split(";"))
            identifier = parts.get("s", parts.get("i"))
            return ua.NodeId(identifier if "s" in parts else int(identifier), int(parts.get("ns", 0)))

        def to_string(self):
            kind = "s" if isinstance(self.Identifier, str) else "i"
            return (f"ns={self.NamespaceIndex};" if self.NamespaceIndex else "") + f"{kind}={self.Identifier}"

        def __eq__(self, other):
            return isinstance(other, ua.NodeId) and self.to_string() == other.to_string()

        def __hash__(self):
            return hash(self.to_string())

    class Variant:
        def __init__(self, value=None, varianttype=None):
            self.Value = value
            self.VariantType = varianttype or ua.guess_type(value)

    class DataValue:
        def __init__(self, variant=None, status=None):
            self.Value = variant if isinstance(variant, ua.Variant) else ua.Variant(variant)
            self.StatusCode = status or ua.StatusCode()

    @staticmethod
    def guess_type(value):
        if isinstance(value, bool):
            return ua.VariantType.Boolean
        if isinstance(value, int):
            return ua.VariantType.Int64
        return ua.VariantType.Double if isinstance(value, float) else ua.VariantType.String


_running = {}


def _endpoint_key(url):
    parts = urlparse(url)
    return parts.port, parts.path or "/"


def uamethod(func):
    """Unwraps the input Variants into values and wraps the return value into output Variants."""
    async def wrapper(parent, *args):
        result = func(parent, *[arg.Value for arg in args])
        if inspect.isawaitable(result):
            result = await result
        return [ua.Variant(result)]
    return wrapper


class Node:
    def __init__(self, server, nodeid, external=False):
        self.server, self.nodeid, self._external = server, ua.NodeId.from_string(nodeid), external

    def _add(self, nodeid, record):
        node = Node(self.server, nodeid)
        if node.nodeid in self.server._space:
            raise ua.UaStatusCodeError(ua.StatusCodes.BadInvalidArgument)
        self.server._space[node.nodeid] = record
        return node

    async def add_object(self, nodeid, bname):
        return self._add(nodeid, {"kind": "object", "name": bname})

    async def add_variable(self, nodeid, bname, val, varianttype=None):
        variant = val if isinstance(val, ua.Variant) else ua.Variant(val, varianttype)
        return self._add(nodeid, {"kind": "variable", "name": bname, "value": ua.DataValue(variant), "writable": False})

    async def add_method(self, nodeid, bname, func, inargs=None, outargs=None):
        return self._add(nodeid, {"kind": "method", "name": bname, "func": func, "parent": self.nodeid})

    async def set_writable(self, writable=True):
        self.server._record(self.nodeid)["writable"] = writable

    async def write_value(self, value, varianttype=None):
        data = value if isinstance(value, ua.DataValue) else ua.DataValue(
            value if isinstance(value, ua.Variant) else ua.Variant(value, varianttype))
        status = self.server._session_write(self.nodeid, data, self._external)
        await self.server._dispatch(CallbackType.PostWrite, SimpleNamespace(
            request_params=SimpleNamespace(NodesToWrite=[SimpleNamespace(NodeId=self.nodeid, AttributeId=ua.AttributeIds.Value, Value=data)]),
            response_params=[status]))
        if not status.is_good():
            raise ua.UaStatusCodeError(status.value)

    async def read_value(self):
        result = await self.server.read_attribute_value(self.nodeid)
        await self.server._dispatch(CallbackType.PostRead, SimpleNamespace(
            request_params=SimpleNamespace(NodesToRead=[SimpleNamespace(NodeId=self.nodeid, AttributeId=ua.AttributeIds.Value)]),
            response_params=[result]))
        return result.Value.Value

    async def call_method(self, methodid, *args):
        method_id = methodid.nodeid if isinstance(methodid, Node) else ua.NodeId.from_string(methodid)
        record = self.server._record(method_id)
        if record.get("kind") != "method" or record["parent"] != self.nodeid:
            raise ua.UaStatusCodeError(ua.StatusCodes.BadNodeIdUnknown)
        try:
            outputs = await record["func"](self.nodeid, *[arg if isinstance(arg, ua.Variant) else ua.Variant(arg) for arg in args])
        except ua.UaStatusCodeError:
            raise
        except Exception as error:
            raise ua.UaStatusCodeError(ua.StatusCodes.BadInternalError) from error
        values = [output.Value for output in outputs or []]
        return None if not values else values[0] if len(values) == 1 else values


class Server:
    def __init__(self):
        self._space, self._callbacks, self._listener, self._peers = {}, {}, None, set()
        self._namespaces = ["http://opcfoundation.org/UA/", "urn:freeopcua:python:server"]
        self.endpoint, self.name, self.policies = None, None, []
        self.nodes = SimpleNamespace(objects=Node(self, "i=85"))

    async def init(self):
        self._space[ua.NodeId(85)] = {"kind": "object", "name": "Objects"}

    def set_endpoint(self, url):
        self.endpoint = url

    def set_server_name(self, name):
        self.name = name

    def set_security_policy(self, policies):
        self.policies = list(policies)

    async def register_namespace(self, uri):
        if uri not in self._namespaces:
            self._namespaces.append(uri)
        return self._namespaces.index(uri)

    def subscribe_server_callback(self, event, handle):
        self._callbacks.setdefault(event, []).append(handle)

    async def _dispatch(self, event, value):
        for handle in self._callbacks.get(event, []):
            result = handle(value, self)
            if inspect.isawaitable(result):
                await result

    def _record(self, nodeid):
        record = self._space.get(ua.NodeId.from_string(nodeid))
        if record is None:
            raise ua.UaStatusCodeError(ua.StatusCodes.BadNodeIdUnknown)
        return record

    def _session_write(self, nodeid, data, external):
        record = self._space.get(nodeid)
        if record is None or record["kind"] != "variable":
            return ua.StatusCode(ua.StatusCodes.BadNodeIdUnknown)
        if external and not record["writable"]:
            return ua.StatusCode(ua.StatusCodes.BadUserAccessDenied)
        if data.Value.VariantType != record["value"].Value.VariantType:
            return ua.StatusCode(ua.StatusCodes.BadTypeMismatch)
        record["value"] = data
        return ua.StatusCode()

    async def read_attribute_value(self, nodeid, attr=ua.AttributeIds.Value):
        record = self._record(nodeid)
        if record["kind"] != "variable":
            return ua.DataValue(None, ua.StatusCode(ua.StatusCodes.BadNodeIdUnknown))
        return record["value"]

    async def write_attribute_value(self, nodeid, datavalue, attr=ua.AttributeIds.Value):
        self._record(nodeid)["value"] = datavalue

    async def _serve(self, reader, writer):
        self._peers.add(writer)
        try:
            await reader.read()
        finally:
            self._peers.discard(writer)
            writer.close()

    async def start(self):
        parts = urlparse(self.endpoint)
        self._listener = await asyncio.start_server(self._serve, parts.hostname, parts.port)
        _running[_endpoint_key(self.endpoint)] = self

    async def stop(self):
        _running.pop(_endpoint_key(self.endpoint), None)
        if self._listener is not None:
            self._listener.close()
            for peer in list(self._peers):
                peer.close()
            await self._listener.wait_closed()
            self._listener = None


class Client:
    def __init__(self, url, timeout=4):
        self.url, self.timeout, self._server, self._writer = url, timeout, None, None

    async def connect(self):
        parts = urlparse(self.url)
        _, self._writer = await asyncio.wait_for(asyncio.open_connection(parts.hostname, parts.port), self.timeout)
        self._server = _running.get(_endpoint_key(self.url))
        if self._server is None:
            await self.disconnect()
            raise ConnectionError(f"No stand-in server serves {self.url}.")

    async def disconnect(self):
        if self._writer is not None:
            self._writer.close()
            self._writer = None

    async def __aenter__(self):
        await self.connect()
        return self

    async def __aexit__(self, *exc):
        await self.disconnect()

    def get_node(self, nodeid):
        return Node(self._server, nodeid, external=True)
