"""Stand-in helper shared by the tool stand-ins: the simulated box's state file, named by
MCAP_BOX (its keys: hidapi.c)."""
import os


def load():
    try:
        with open(os.environ["MCAP_BOX"]) as f:
            return dict(line.rstrip("\n").split("=", 1) for line in f if "=" in line)
    except (KeyError, OSError):
        return {}


def save(state):
    with open(os.environ["MCAP_BOX"], "w") as f:
        f.writelines(f"{key}={value}\n" for key, value in state.items())


def boot(state, image):
    """The box restarts on a downloaded image, whose key=value lines say what it then runs."""
    for line in image.decode("ascii", "replace").splitlines():
        if "=" in line and not line.startswith("#"):
            key, value = line.split("=", 1)
            state[key] = value
    save(state)
