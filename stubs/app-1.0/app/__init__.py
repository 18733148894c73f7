# Replacement for the product's Python service package (see cli.py), so that `from app.cli import main` works.
