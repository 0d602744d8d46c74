# Stand-in for the desktop app: says where it ran and with what, then exits.
import os

print("AudioArk desktop app in " + os.getcwd() + " PYTHONDONTWRITEBYTECODE=" + str(os.environ.get("PYTHONDONTWRITEBYTECODE")))
