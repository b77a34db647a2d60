"""Stand-in helper shared by the tool stand-ins: the simulated box's state file, named by
MCAP_BOX (its keys: hidapi.c)."""
import os


def parse(lines):
    """key=value lines, with # comments."""
    return dict(line.rstrip("\n").split("=", 1) for line in lines if "=" in line and not line.startswith("#"))


def load():
    try:
        with open(os.environ["MCAP_BOX"]) as f:
            return parse(f)
    except (KeyError, OSError):
        return {}


def save(state):
    with open(os.environ["MCAP_BOX"], "w") as f:
        f.writelines(f"{key}={value}\n" for key, value in state.items())


def boot(state, image):
    """The box restarts on a downloaded image, whose key=value lines say what it then runs."""
    state.update(parse(image.decode("ascii", "replace").splitlines()))
    save(state)
