# Stand-in for the asyncua.common package (see ../__init__.py): it only holds callback.py.
