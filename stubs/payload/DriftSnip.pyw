# Stand-in for the Drift Snip application, which is not in this repository: a plain window.
import tkinter

root = tkinter.Tk()
root.title("Drift Snip")
root.geometry("320x120")
tkinter.Label(root, text="Drift Snip").pack(expand=True)
root.mainloop()
