# Stand-in for asyncua.common.callback (see ../__init__.py): the callback types the device worker
# subscribes to. The stand-in server fires PostWrite and PostRead; it has no subscriptions, so
# ItemSubscriptionCreated never fires.
from enum import Enum


class CallbackType(Enum):
    ItemSubscriptionCreated = 1
    PostWrite = 5
    PostRead = 7
