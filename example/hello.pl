% The example's program: main prints a line; colour/1 has several solutions.
colour(red).
colour(green).
colour(blue).

main :- write('Hello from Prolog'), nl.
